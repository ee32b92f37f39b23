using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class LootRarity
    {
        /// <summary>"Loot rarity".</summary>
        internal static Synced<bool> Enabled;

        /// <summary>Whether a won settlement assault leaves rarer spoils beside its chest.</summary>
        public static bool On => Enabled is { Value: true };
    }
}
