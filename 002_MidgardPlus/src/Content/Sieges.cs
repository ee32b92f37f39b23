using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class Sieges
    {
        /// <summary>"Upgraded sieges": the mod's sieges at all.</summary>
        internal static Synced<bool> Enabled;

        public static bool On => Enabled is { Value: true };

        private static readonly string[] BossKeys = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };

        /// <summary>How many of the game's bosses this world has beaten, by its global keys.</summary>
        public static int BossesBeaten()
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null)
            {
                return 0;
            }
            int beaten = 0;
            foreach (string key in BossKeys)
            {
                if (zones.GetGlobalKey(key))
                {
                    beaten++;
                }
            }
            return beaten;
        }
    }
}
