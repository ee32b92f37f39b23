using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The world grid: while it is on, the build ghost's spot is rounded to a grid fixed to the world
    /// (crops to the crop grid), after every other adjustment of the ghost's pose. The key turns it on and off.
    /// </summary>
    internal static partial class WorldGrid
    {
        public static Synced<bool> Enabled;
        public static Synced<float> Size;
        public static Synced<float> CropSize;
        public static ConfigEntry<KeyboardShortcut> Key;

        private static readonly HarmonyLib.AccessTools.FieldRef<Player, GameObject> Ghost = SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");

        /// <summary>The player's own switch for the grid, turned by the key.</summary>
        internal static bool Active = true;

        public static void AfterGhost(Player instance)
        {
            if (Enabled == null || !Enabled.Value || !Active || Ghost == null || instance == null || instance != Player.m_localPlayer) return;
            GameObject ghost = Ghost(instance);
            if (ghost == null) return;
            float size = ghost.GetComponent<Plant>() != null ? CropSize.Value : Size.Value;
            if (!(size > 0f)) return;
            Vector3 at = ghost.transform.position;
            at.x = Mathf.Round(at.x / size) * size;
            at.z = Mathf.Round(at.z / size) * size;
            ghost.transform.position = at;
        }

        public static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (Enabled == null || !Enabled.Value || Key == null || player == null || !player.InPlaceMode() || !Shortcuts.Down(Key.Value)) return;
            Active = !Active;
            player.Message(MessageHud.MessageType.TopLeft, Loc.T(Active ? "grid_on" : "grid_off"));
        }
    }
}
