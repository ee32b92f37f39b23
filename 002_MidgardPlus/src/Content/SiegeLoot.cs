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

        /// <summary>
        /// The rarity drops of a won assault: count things, at most max, one rarity step above the chest's spoils (the
        /// next loot tier's own goods, in turn, never coins), each left on the ground at the chest's spot. False when
        /// none could be left.
        /// </summary>
        public static bool Rare(Vector3 chestAt, int lootTier, int count, int max)
        {
            if (ObjectDB.instance == null)
            {
                return false;
            }
            List<GameObject> pool = new List<GameObject>();
            foreach (string name in Tiers[Mathf.Clamp(lootTier + 1, 0, Tiers.Length - 1)])
            {
                GameObject prefab = name != "Coins" ? ObjectDB.instance.GetItemPrefab(name) : null;
                if (prefab != null && prefab.GetComponent<ItemDrop>() != null)
                {
                    pool.Add(prefab);
                }
            }
            int left = 0;
            for (int i = 0; i < Mathf.Min(count, max) && pool.Count > 0; i++)
            {
                GameObject made = UnityEngine.Object.Instantiate(pool[i % pool.Count], chestAt + new Vector3(0.6f * (i - 1), 0.5f, -0.8f), Quaternion.identity);
                ItemDrop.OnCreateNew(made);
                left++;
            }
            return left > 0;
        }
    }
}
