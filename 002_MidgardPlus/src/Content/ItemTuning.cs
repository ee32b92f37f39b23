using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Stack sizes and weights set for one kind of item at a time, on the item database: again each time it
    /// registers its items and each time the settings change. The most exact entry wins: the item's prefab name,
    /// then a narrow kind (ore, valuables, meads, fish), then a broad one (materials, food, ammo, trophies), then
    /// everything. Weapons, armour and tools never stack.
    /// </summary>
    [HarmonyPatch]
    internal static partial class ItemTuning
    {
        public static Synced<string> StackByKind;
        public static Synced<string> WeightByKind;

        /// <summary>An item's own stack size and weight, and what was last written over them.</summary>
        private sealed class Kept
        {
            internal int Stack, WroteStack;
            internal float Weight, WroteWeight;
        }

        private static readonly Dictionary<ItemDrop.ItemData.SharedData, Kept> Own = new Dictionary<ItemDrop.ItemData.SharedData, Kept>();

        private static readonly HashSet<string> Told = new HashSet<string>();

        internal static void Init() => ConfigSync.Changed += () => Apply(ObjectDB.instance);

        /// <summary>"name:number" pairs split with commas, names in any case; what cannot be read is logged once and left out.</summary>
        internal static Dictionary<string, float> Pairs(string text, string setting)
        {
            Dictionary<string, float> pairs = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in (text ?? "").Split(','))
            {
                string[] parts = raw.Split(':');
                if (raw.Trim().Length == 0) continue;
                if (parts.Length == 2 && parts[0].Trim().Length > 0 && float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float n) && n >= 0f) pairs[parts[0].Trim()] = n;
                else if (Told.Add(setting + raw)) Plugin.Log.LogWarning(setting + ": could not read \"" + raw.Trim() + "\", so it is left out.");
            }
            return pairs;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ObjectDB), "UpdateRegisters")]
        private static void Apply(ObjectDB __instance)
        {
            if (__instance == null || StackByKind == null)
            {
                return;
            }
            Dictionary<string, float> stacks = Pairs(StackByKind.Value, "Stack size by kind"), weights = Pairs(WeightByKind.Value, "Item weight by kind");
            foreach (GameObject prefab in __instance.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    continue;
                }
                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                if (!Own.TryGetValue(shared, out Kept own))
                {
                    if (stacks.Count == 0 && weights.Count == 0) continue;
                    Own[shared] = own = new Kept { Stack = shared.m_maxStackSize, WroteStack = shared.m_maxStackSize, Weight = shared.m_weight, WroteWeight = shared.m_weight };
                }
                // A size or weight changed since (by another mod's multiplier) is the item's own from now on.
                if (shared.m_maxStackSize != own.WroteStack) own.Stack = shared.m_maxStackSize;
                if (shared.m_weight != own.WroteWeight) own.Weight = shared.m_weight;
                List<string> kinds = Kinds(prefab.name, drop.m_itemData);
                shared.m_maxStackSize = own.WroteStack = !NeverStacks(drop.m_itemData) && Find(stacks, kinds, out float n) ? Mathf.Max(1, Mathf.RoundToInt(own.Stack * n)) : own.Stack;
                shared.m_weight = own.WroteWeight = Find(weights, kinds, out n) ? own.Weight * n : own.Weight;
            }
        }

        private static bool Find(Dictionary<string, float> pairs, List<string> kinds, out float n)
        {
            n = 1f;
            foreach (string kind in kinds)
            {
                if (pairs.TryGetValue(kind, out n)) return true;
            }
            return false;
        }

        /// <summary>Weapons, armour and tools.</summary>
        internal static bool NeverStacks(ItemDrop.ItemData item) => item.IsEquipable() || item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Helmet
            or ItemDrop.ItemData.ItemType.Chest or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Shoulder
            or ItemDrop.ItemData.ItemType.Utility or ItemDrop.ItemData.ItemType.Hands;

        /// <summary>The names an item answers to, most exact first.</summary>
        private static List<string> Kinds(string prefab, ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            bool consumable = type == ItemDrop.ItemData.ItemType.Consumable;
            List<string> kinds = new List<string> { prefab };
            if (LootMultipliers.IsOre(prefab)) kinds.Add("ore");
            else if (item.m_shared.m_value > 0) kinds.Add("valuables");
            if (consumable && item.m_shared.m_food <= 0f) kinds.Add("meads");
            if (type == ItemDrop.ItemData.ItemType.Fish) kinds.Add("fish");
            if (type == ItemDrop.ItemData.ItemType.Material) kinds.Add("materials");
            if (consumable && item.m_shared.m_food > 0f) kinds.Add("food");
            if (type is ItemDrop.ItemData.ItemType.Ammo or ItemDrop.ItemData.ItemType.AmmoNonEquipable) kinds.Add("ammo");
            if (type == ItemDrop.ItemData.ItemType.Trophy) kinds.Add("trophies");
            kinds.Add("everything");
            return kinds;
        }
    }
}
