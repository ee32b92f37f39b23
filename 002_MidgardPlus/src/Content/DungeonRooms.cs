using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Room counts of the dungeons generated from now on: a burial chamber, sunken crypt, frost cave, infested mine or
    /// Ashlands fortress given a number above the game's own tries that many rooms and keeps going to three quarters of
    /// it, and each of them grows by "Dungeons grow with each boss" percent for every boss the world has beaten, added.
    /// A dungeon already generated loads as it was.
    /// </summary>
    [HarmonyPatch]
    internal static partial class DungeonRooms
    {
        public static Synced<int> AshlandsForts;
        public static Synced<int> BurialChambers;
        public static Synced<int> FrostCaves;
        public static Synced<int> GrowthPerBoss;
        public static Synced<int> InfestedMines;
        public static Synced<int> SunkenCrypts;

        private static readonly string[] Bosses = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };

        /// <summary>The room setting of a dungeon of these themes, or null for a kind the settings do not name.</summary>
        private static Synced<int> RoomsFor(Room.Theme themes)
        {
            if ((themes & Room.Theme.ForestCrypt) != 0) return BurialChambers;
            if ((themes & Room.Theme.SunkenCrypt) != 0) return SunkenCrypts;
            if ((themes & Room.Theme.Cave) != 0) return FrostCaves;
            if ((themes & Room.Theme.DvergerTown) != 0) return InfestedMines;
            return (themes & (Room.Theme.AshlandRuins | Room.Theme.FortressRuins)) != 0 ? AshlandsForts : null;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.Generate))]
        private static void Size(DungeonGenerator __instance)
        {
            Synced<int> rooms = RoomsFor(__instance.m_themes);
            if (rooms == null) return;
            int tries = __instance.m_maxRooms, enough = __instance.m_minRooms;
            if (rooms.Value > tries)
            {
                tries = rooms.Value;
                enough = tries * 3 / 4;
            }
            int beaten = ZoneSystem.instance != null ? Bosses.Count(ZoneSystem.instance.GetGlobalKey) : 0;
            float grow = 1f + (GrowthPerBoss != null ? GrowthPerBoss.Value : 0) * beaten / 100f;
            __instance.m_maxRooms = Mathf.RoundToInt(tries * grow);
            __instance.m_minRooms = Mathf.RoundToInt(enough * grow);
            Plugin.Detail("A dungeon of " + __instance.m_themes + " tries " + __instance.m_maxRooms + " rooms and stops at " + __instance.m_minRooms + ".");
        }
    }
}
