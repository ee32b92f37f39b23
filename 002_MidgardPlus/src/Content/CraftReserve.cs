using System;
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Counting and taking from the chests in reach, less what the chests keep back: the
    /// "Station keeps in chests" number of the item stays in the chests for everyone.
    /// </summary>
    internal static partial class CraftReserve
    {
        /// <summary>What the chests in reach hold of the item above its kept stock.</summary>
        public static int Count(Vector3 position, float range, string name, int quality = -1)
        {
            int held = Nearby.Count(position, range, name, quality);
            return Mathf.Max(0, held - Kept(position, range, name));
        }

        /// <summary>The part of the item in the chests in reach that stays there.</summary>
        public static int Kept(Vector3 position, float range, string name)
        {
            int keep = StationRules.Keep(name, 0);
            if (keep <= 0) return 0;
            return Mathf.Min(keep, Nearby.Count(position, range, name));
        }

        /// <summary>Every name the item goes by: its token, its text in the game's language, and the prefabs that carry it.</summary>
        public static List<string> Names(string sharedName)
        {
            var names = new List<string>();
            if (string.IsNullOrEmpty(sharedName)) return names;
            names.Add(sharedName);
            if (Localization.instance != null)
            {
                string shown = Localization.instance.Localize(sharedName);
                if (!string.IsNullOrEmpty(shown) && !names.Contains(shown)) names.Add(shown);
            }
            if (ObjectDB.instance != null)
            {
                foreach (GameObject prefab in ObjectDB.instance.m_items)
                {
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop != null && drop.m_itemData?.m_shared?.m_name == sharedName && !names.Contains(prefab.name)) names.Add(prefab.name);
                }
            }
            return names;
        }

        /// <summary>Takes up to <paramref name="wanted"/> from the chests in reach, never into the kept stock; how many came.</summary>
        public static int Take(Vector3 position, float range, string name, int wanted)
        {
            int spare = Count(position, range, name);
            return Nearby.Take(position, range, name, Mathf.Min(wanted, spare));
        }
    }
}
