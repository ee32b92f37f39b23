/*
 * Scales item wear by the ItemDurabilityLossMultiplier setting in two places. The world durability
 * rate becomes the game's own rate times the multiplier, recomputed whenever the game updates
 * world rates and whenever ConfigSync raises Changed. For armour, the prefix snapshots every
 * equipped item's durability before DamageArmorDurability and the postfix rescales whatever was
 * lost, using the shared EquippedBefore list.
 */
namespace MidgardPlus.Patches
{
    using System.Collections.Generic;
    using HarmonyLib;
    using UnityEngine;

    [HarmonyPatch]
    internal static class DurabilityPatches
    {
        /// <summary>
        /// The unscaled rate the game last set, kept so that reapplying scales the world's rate
        /// rather than an already scaled one: a world rate of 1.5 with multiplier 0.5 gives 0.75,
        /// and changing the multiplier to 2 then gives 3.0, not 1.5.
        /// </summary>
        private static float _worldRate = 1f;
        private static readonly List<KeyValuePair<ItemDrop.ItemData, float>> EquippedBefore = new List<KeyValuePair<ItemDrop.ItemData, float>>();

        /// <summary>
        /// A negative setting clamps to 0, and a missing setting counts as 1.
        /// </summary>
        private static float Multiplier => Mathf.Max(0f, Plugin.ItemDurabilityLossMultiplier?.Value ?? 1f);

        internal static void Init()
        {
            // The guard keeps Apply subscribed once, however often Init runs.
            if (_hooked)
            {
                return;
            }

            _hooked = true;
            ConfigSync.Changed += Apply;
        }

        private static bool _hooked;

        private static void Apply()
        {
            Game.m_durabilityRate = _worldRate * Multiplier;
        }

        [HarmonyPatch(typeof(Game), "UpdateWorldRates")]
        [HarmonyPostfix]
        private static void ScaleWorldDurability()
        {
            // The game's fresh value is captured before Apply overwrites it.
            _worldRate = Game.m_durabilityRate;
            Apply();
        }

        [HarmonyPatch(typeof(Player), "DamageArmorDurability")]
        [HarmonyPrefix]
        private static void NoteArmour(Player __instance)
        {
            // Cleared first so stale entries are never rescaled; at a multiplier of 1 the list
            // stays empty and the postfix does nothing.
            EquippedBefore.Clear();
            if (__instance == null || Mathf.Approximately(Multiplier, 1f))
            {
                return;
            }

            Inventory inventory = __instance.GetInventory();
            if (inventory is null)
            {
                return;
            }

            System.Collections.Generic.IReadOnlyList<ItemDrop.ItemData> worn = inventory.GetAllItems();
            for (int i = 0; i < worn.Count; i++)
            {
                ItemDrop.ItemData? item = worn[i];
                if (item is null || !item.m_equipped)
                {
                    continue;
                }

                EquippedBefore.Add(new KeyValuePair<ItemDrop.ItemData, float>(item, item.m_durability));
            }
        }

        [HarmonyPatch(typeof(Player), "DamageArmorDurability")]
        [HarmonyPostfix]
        private static void ScaleArmourWear()
        {
            float multiplier = Multiplier;

            foreach (KeyValuePair<ItemDrop.ItemData, float> entry in EquippedBefore)
            {
                // Example: 100 before and 96 after is a wear of 4, and at multiplier 0.5 the item
                // ends at 98; at multiplier 0 it goes back to 100. Items that did not lose
                // durability are left alone.
                float wear = entry.Value - entry.Key.m_durability;
                if (wear > 0f)
                {
                    entry.Key.m_durability = Mathf.Max(0f, entry.Value - (wear * multiplier));
                }
            }

            EquippedBefore.Clear();
        }
    }
}
