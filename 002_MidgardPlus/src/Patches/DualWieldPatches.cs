/*
 * Routes player equips into off-hand handling and keeps the off-hand state consistent through
 * equipping, action-queue processing, attacks, inventory loading and hand display. The shared
 * state lives on DualWield (FromQueue, ForcedWeapon with ForcedFor, Loading) and is set in
 * prefixes and cleared in postfixes or finalizers. Items held in the off hand carry an
 * "MP_OffHand" custom-data mark, which these patches drop once the item becomes the right-hand
 * item or is really unequipped.
 */
namespace MidgardPlus.Patches
{
    using System.Collections.Generic;
    using HarmonyLib;
    using MidgardPlus.Content;

    [HarmonyPatch]
    internal static class DualWieldPatches
    {
        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        [HarmonyPrefix]
        private static bool OffHandEquip(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, ref bool __result)
        {
            // Only players are considered; any other humanoid runs the game's EquipItem untouched.
            if (!(__instance is Player player))
            {
                return true;
            }

            if (!DualWield.WantsOffHand(player, item))
            {
                // When the off hand is declined, TellWhyNot runs and the normal equip still goes
                // ahead.
                DualWield.TellWhyNot(player, item);

                return true;
            }

            // Returning false skips the game's EquipItem, so callers see whatever EquipOffHand
            // reports as the equip result.
            __result = DualWield.EquipOffHand(player, item, triggerEquipEffects);

            return false;
        }

        [HarmonyPatch(typeof(Player), "ToggleEquipped")]
        [HarmonyPrefix]
        private static void RememberOffHandKey(Player __instance, ItemDrop.ItemData item)
        {
            // As a prefix this runs before the toggle takes effect, so DualWield sees the item in
            // its pre-toggle state.
            DualWield.NoteToggle(__instance, item);
        }

        /// <summary>
        /// FromQueue stays true for the whole UpdateActionQueue call, so equips made inside it can
        /// tell they came from the queue.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdateActionQueue")]
        [HarmonyPrefix]
        private static void QueuedEquipStarts() => DualWield.FromQueue = true;

        [HarmonyPatch(typeof(Player), "UpdateActionQueue")]
        [HarmonyFinalizer]
        private static System.Exception? QueuedEquipEnds(System.Exception? __exception)
        {
            // The finalizer runs even if UpdateActionQueue throws, so FromQueue cannot stay set;
            // handing back __exception rethrows it unchanged.
            DualWield.FromQueue = false;

            return __exception;
        }

        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        [HarmonyPostfix]
        private static void MainHandForgetsOffHand(Humanoid __instance, ItemDrop.ItemData item)
        {
            // Reference comparison: the mark is dropped only when the equipped item is now the
            // player's right-hand item.
            if (item is not null && __instance is Player && DualWield.RightItem(__instance) == item)
            {
                item.m_customData.Remove("MP_OffHand");
            }
        }

        [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
        [HarmonyPostfix]
        private static void UnequippedForgetsOffHand(Humanoid __instance, ItemDrop.ItemData item)
        {
            // The item must really be unequipped, and while DualWield.Loading is set the mark
            // survives unequips.
            if (item is not null && !item.m_equipped && !DualWield.Loading && __instance is Player)
            {
                item.m_customData.Remove("MP_OffHand");
            }
        }

        /// <summary>
        /// When Stance reports it handled the humanoid, the prefix returns false and the game's
        /// SetupAnimationState is skipped.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "SetupAnimationState")]
        [HarmonyPrefix]
        private static bool DualStance(Humanoid __instance) => !DualWield.Stance(__instance);

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        [HarmonyPrefix]
        private static void DualSwing(Humanoid __instance, bool secondaryAttack)
        {
            DualWield.BeforeAttack(__instance, secondaryAttack);
        }

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        [HarmonyPostfix]
        private static void DualSwung(bool __result) => DualWield.AfterAttack(__result);

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        [HarmonyFinalizer]
        private static System.Exception? DualSwingDone(System.Exception? __exception)
        {
            // Restore runs on every StartAttack, thrown or not, and after the postfix, undoing
            // whatever BeforeAttack set up.
            DualWield.Restore();

            return __exception;
        }

        [HarmonyPatch(typeof(Humanoid), "GetCurrentWeapon")]
        [HarmonyPostfix]
        private static void SwingingHand(Humanoid __instance, ref ItemDrop.ItemData __result)
        {
            // The override applies only to the humanoid recorded in ForcedFor; every other caller
            // of GetCurrentWeapon gets the game's answer.
            if (DualWield.ForcedWeapon is not null && __instance == DualWield.ForcedFor)
            {
                __result = DualWield.ForcedWeapon;
            }
        }

        [HarmonyPatch(typeof(Player), "EquipInventoryItems")]
        [HarmonyPrefix]
        private static void HoldBackOffHands(Player __instance, out List<ItemDrop.ItemData>? __state)
        {
            // __state carries the held-back list from this prefix to the postfix of the same
            // EquipInventoryItems call.
            __state = DualWield.HoldBackOffHands(__instance);
        }

        [HarmonyPatch(typeof(Player), "EquipInventoryItems")]
        [HarmonyPostfix]
        private static void EquipOffHandsLast(Player __instance, List<ItemDrop.ItemData>? __state)
        {
            DualWield.EquipHeldBack(__instance, __state);
        }

        [HarmonyPatch(typeof(Humanoid), "ShowHandItems")]
        [HarmonyPrefix]
        private static bool ShowBothHands(Humanoid __instance, bool onlyRightHand, bool animation)
        {
            // When ShowBoth handles the display, the game's ShowHandItems is skipped.
            return !DualWield.ShowBoth(__instance, onlyRightHand, animation);
        }
    }
}
