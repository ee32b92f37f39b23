/*
 * Decides for each dropped item whether it carries a Floating component. Apply names the item by
 * its prefab and first asks Listed whether the sink list matches it; only if not does it check the
 * everything switch or the float list. It then removes or adds the component. Listed walks a comma
 * list and matches either the exact prefab name, ignoring case, or a group word that InGroup tests
 * by item type, by name pattern or by the fixed Treasure and Hides arrays. The settings are read
 * on every call, so a change applies to the next item Apply sees.
 */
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
    /// Which dropped items float on water and which sink: "Everything floats", "Items that float" and
    /// "Items that sink" (sinks win). An item floats with a Floating on it; read when the item wakes.
    /// </summary>
    internal static partial class FloatRules
    {
        public static Synced<bool> Everything;
        public static Synced<string> Floats;
        public static Synced<string> Sinks;

        /// <summary>
        /// Fixed names for the "treasure" group; the match is exact and case-sensitive.
        /// </summary>
        private static readonly string[] Treasure = { "Coins", "Ruby", "Amber", "AmberPearl", "SilverNecklace" };
        /// <summary>
        /// Hide items that the "Hide" and "Pelt" name endings would miss, such as LeatherScraps and
        /// FreezeGland.
        /// </summary>
        private static readonly string[] Hides = { "LeatherScraps", "DeerHide", "TrollHide", "WolfPelt", "LoxPelt", "ScaleHide", "BjornHide", "AskHide", "FreezeGland" };

        public static void Apply(ItemDrop instance)
        {
            if (instance == null || instance.m_itemData == null || instance.m_itemData.m_shared == null) return;
            string name = Utils.GetPrefabName(instance.gameObject);
            bool sink = Listed(Sinks, name, instance.m_itemData);
            // Example: Sinks "ores" and Floats "CopperOre" make sink true, so floats is false and
            // any Floating on a CopperOre drop is destroyed.
            bool floats = !sink && ((Everything != null && Everything.Value) || Listed(Floats, name, instance.m_itemData));
            Floating floating = instance.GetComponent<Floating>();
            // An item on neither list keeps whatever Floating it already had, so its behaviour
            // stays the game's own.
            if (sink && floating != null) UnityEngine.Object.Destroy(floating);
            else if (floats && floating == null) instance.gameObject.AddComponent<Floating>();
        }

        /// <summary>Whether the comma list names the item's prefab or a group word it belongs to.</summary>
        private static bool Listed(Synced<string> setting, string prefab, ItemDrop.ItemData item)
        {
            // A missing setting or a blank list matches nothing.
            string list = setting != null ? setting.Value : null;
            if (string.IsNullOrWhiteSpace(list)) return false;
            foreach (string raw in list.Split(','))
            {
                string word = raw.Trim();
                if (word.Length == 0) continue;
                // Prefab names match ignoring case, and group words are lowercased first, so
                // "Trophies" and "trophies" are treated alike.
                if (string.Equals(word, prefab, StringComparison.OrdinalIgnoreCase) || InGroup(word.ToLowerInvariant(), prefab, item)) return true;
            }
            return false;
        }

        private static bool InGroup(string group, string prefab, ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            switch (group)
            {
                case "trophies": return type == ItemDrop.ItemData.ItemType.Trophy;
                // A case-sensitive substring test: "RawMeat" matches, but a prefab spelt "rawmeat"
                // would not.
                case "meat": return prefab.IndexOf("Meat", StringComparison.Ordinal) >= 0;
                case "hides": return Array.IndexOf(Hides, prefab) >= 0 || prefab.EndsWith("Hide", StringComparison.Ordinal) || prefab.EndsWith("Pelt", StringComparison.Ordinal);
                case "gear":
                    return item.IsEquipable() || type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Chest
                        || type == ItemDrop.ItemData.ItemType.Legs || type == ItemDrop.ItemData.ItemType.Shoulder
                        || type == ItemDrop.ItemData.ItemType.Utility || type == ItemDrop.ItemData.ItemType.Trinket;
                case "treasure": return Array.IndexOf(Treasure, prefab) >= 0;
                // The Scrap ending pulls in scrap drops next to ores, e.g. "IronScrap".
                case "ores": return prefab.EndsWith("Ore", StringComparison.Ordinal) || prefab.EndsWith("Scrap", StringComparison.Ordinal);
                // Needs both the Material type and one of these exact bar names.
                case "bars": return type == ItemDrop.ItemData.ItemType.Material && (prefab == "Copper" || prefab == "Tin" || prefab == "Bronze" || prefab == "Iron" || prefab == "Silver" || prefab == "BlackMetal" || prefab == "Flametal" || prefab == "FlametalNew");
                // Matches any item for which SupporterLegendaries.Of returns something other than
                // null.
                case "rarity": return SupporterLegendaries.Of(item) != null;
                // An unknown group word matches nothing, so a misspelt word is skipped without any
                // warning.
                default: return false;
            }
        }
    }
}
