using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class LootMultipliers
    {
        public static Synced<float> AnimalLoot;
        public static Synced<float> BossLoot;
        public static Synced<float> ChestLoot;
        public static Synced<float> OreYield;
    }
}
