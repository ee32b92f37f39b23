using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class SiegeLoot
    {
        /// <summary>What a siege's chest may hold at each loot tier (0 to 6), the tier's own and every one below it.</summary>
        private static readonly string[][] Tiers =
        {
            new[] { "Coins", "Wood", "Resin", "Stone" },
            new[] { "Coins", "Bronze", "Copper", "Tin" },
            new[] { "Coins", "Iron", "Guck" },
            new[] { "Coins", "Silver", "Obsidian" },
            new[] { "Coins", "BlackMetal", "LinenThread" },
            new[] { "Coins", "Eitr", "BlackCore" },
            new[] { "Coins", "FlametalNew", "CharredBone" }
        };

        /// <summary>
        /// Leaves a wooden chest at the spot with count stacks of spoils: coins first, then what the loot tier and the
        /// tiers below it hold, in turn. False when there is no chest to leave.
        /// </summary>
        public static bool Chest(Vector3 chestAt, int lootTier, int count)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_chest_wood") : null;
            if (prefab == null || ObjectDB.instance == null)
            {
                return false;
            }
            GameObject made = UnityEngine.Object.Instantiate(prefab, chestAt, Quaternion.identity);
            Container chest = made.GetComponent<Container>();
            if (chest == null)
            {
                return false;
            }
            List<string> pool = new List<string>();
            for (int t = 0; t <= Mathf.Clamp(lootTier, 0, Tiers.Length - 1); t++)
            {
                foreach (string name in Tiers[t])
                {
                    if (!pool.Contains(name) && ObjectDB.instance.GetItemPrefab(name) != null)
                    {
                        pool.Add(name);
                    }
                }
            }
            for (int i = 0; i < Mathf.Max(1, count) && pool.Count > 0; i++)
            {
                string name = pool[i % pool.Count];
                int stack = name == "Coins" ? 10 * (lootTier + 1) : 1 + lootTier;
                chest.GetInventory().AddItem(name, stack, 1, 0, 0L, "", false, false);
            }
            return true;
        }
        public static bool Rare(Vector3 chestAt, int lootTier, int p2, int p3) {  return default; }
    }
}
