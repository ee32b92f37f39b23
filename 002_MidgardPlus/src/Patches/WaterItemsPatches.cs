/*
 * Stops eating and drinking in deep water unless that is allowed, and lets the local player equip
 * hand items and keep them out while swimming. For that it writes a large value into the
 * character's private swim timer around EquipItem and UpdateEquipment. Each prefix saves the real
 * timer in __state, with -1 meaning nothing was changed, and the matching postfix writes it back,
 * so the changed value lasts only for the game's own call.
 */
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Patches
{
    /// <summary>
    /// Using things in the water: eating and drinking only as a choice, and
    /// swimming with your weapons out when that switch is ticked. Both checks
    /// look at the local player in deep water, and both stand down when their
    /// switch is off.
    /// </summary>
    [HarmonyPatch]
    internal static class WaterItemsPatches
    {
        private static readonly HarmonyLib.AccessTools.FieldRef<Character, float> SwimTimer =
            SafeAccess.FieldRef<Character, float>("m_swimTimer");
        /// <summary>
        /// Written into the swim timer only while the wrapped method runs; the postfixes always put
        /// the saved value back.
        /// </summary>
        private const float DryTimer = 999f;

        private static bool WeaponsAllowed
        {
            get { return Plugin.WeaponsInWater != null && Plugin.WeaponsInWater.Value; }
        }

        // Local player only, swimming and not standing on the ground.
        private static bool InDeepWater(Character character)
        {
            return character != null && character == Player.m_localPlayer &&
                   character.IsSwimming() && !character.IsOnGround();
        }

        // Weapons, bows, shields, and torches.
        private static bool HandItem(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            var type = item.m_shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.OneHandedWeapon ||
                   type == ItemDrop.ItemData.ItemType.Bow ||
                   type == ItemDrop.ItemData.ItemType.Shield ||
                   type == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                   type == ItemDrop.ItemData.ItemType.Torch ||
                   type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.CanConsumeItem))]
        [HarmonyPriority(Priority.First)]
        private static bool NoDrinkingInWater(Player __instance, ref bool __result)
        {
            // When the setting is on, or missing, the game decides; otherwise a swimming local
            // player off the ground sees the message and the item is refused without the game's
            // check running.
            if (Plugin.UseItemsInWater == null || Plugin.UseItemsInWater.Value ||
                !InDeepWater(__instance)) return true;

            __instance.Message(MessageHud.MessageType.Center,
                Loc.T("newest_no_eating_swimming"));
            __result = false;
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        [HarmonyPriority(Priority.First)]
        private static void EquipWhileSwimming(Humanoid __instance, ItemDrop.ItemData item, out float __state)
        {
            // -1 tells the postfix that the timer was not touched.
            __state = -1f;
            if (!WeaponsAllowed || SwimTimer == null ||
                !HandItem(item) || __instance.IsDead() || !InDeepWater(__instance)) return;

            // Applies only to hand items equipped by a living local player in deep water; armour
            // and other items equip as usual.
            __state = SwimTimer(__instance);
            SwimTimer(__instance) = DryTimer;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static void EquipWhileSwimmingDone(Humanoid __instance, float __state)
        {
            if (__state >= 0f && SwimTimer != null) SwimTimer(__instance) = __state;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipment))]
        private static void KeepWeaponsOut(Humanoid __instance, out float __state)
        {
            __state = -1f;
            // UpdateEquipment runs every time the character's equipment is refreshed, so the timer
            // override here does not depend on the item type.
            if (!WeaponsAllowed || SwimTimer == null || !InDeepWater(__instance)) return;

            __state = SwimTimer(__instance);
            SwimTimer(__instance) = DryTimer;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipment))]
        private static void KeepWeaponsOutDone(Humanoid __instance, float __state)
        {
            if (__state >= 0f && SwimTimer != null) SwimTimer(__instance) = __state;
        }
    }
}
