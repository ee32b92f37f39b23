/*
 * Prefixes both MoveItemToThis overloads and StackAll on Inventory. Each prefix asks Refuse, which
 * skips the game's method and reports failure, or a count of 0 for StackAll, when OnlyGive is on
 * and the target inventory belongs to a live container that has a TombStone. Otherwise the game's
 * method runs unchanged.
 */
using System.Linq;
using HarmonyLib;

namespace MidgardPlus.Content
{
    /// <summary>"Tombstones only give": nothing is dragged, quick-moved or stacked into a tombstone; taking out is as before.</summary>
    [HarmonyPatch]
    internal static partial class TombLock
    {
        public static Synced<int> Minutes;
        public static Synced<bool> OnlyGive;
        public static Synced<string> Who;

        /// <summary>
        /// Runs on every move and stack; the setting is tested first, so the walk over every live
        /// container from ContainerRegistry only happens while it is on.
        /// </summary>
        private static bool IsTomb(Inventory inventory) => OnlyGive != null && OnlyGive.Value
            && ContainerRegistry.Live().Any(box => box.GetInventory() == inventory && box.GetComponent<TombStone>() != null);

        /// <summary>
        /// Returns Harmony's run-original flag: true lets the game's method run, false skips it
        /// with result set to false.
        /// </summary>
        private static bool Refuse(Inventory inventory, ref bool result)
        {
            if (!IsTomb(inventory)) return true;
            result = false;
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Inventory), "MoveItemToThis", typeof(Inventory), typeof(ItemDrop.ItemData))]
        private static bool NoMoveIn(Inventory __instance, ref bool __result) => Refuse(__instance, ref __result);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Inventory), "MoveItemToThis", typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int))]
        private static bool NoPartIn(Inventory __instance, ref bool __result) => Refuse(__instance, ref __result);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Inventory), "StackAll")]
        private static bool NoStacksIn(Inventory __instance, ref int __result)
        {
            // StackAll returns a count, so Refuse's bool result goes to a throwaway and the count
            // is set to 0 first; when the game's method does run, it replaces that 0.
            bool none = false;
            __result = 0;
            return Refuse(__instance, ref none);
        }
    }
}
