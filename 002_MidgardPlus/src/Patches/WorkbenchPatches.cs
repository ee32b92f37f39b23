/*
 * Sets the multi-craft amount on each new InventoryGui and again whenever the configuration
 * changes. It also repairs every worn item, either after the repair button or once each time a
 * crafting station is opened. Repairs call the private InventoryGui methods through reflection in
 * a loop that stops when nothing more gets fixed.
 */
using HarmonyLib;
using System.Reflection;

namespace MidgardPlus.Patches
{
    /// <summary>
    /// Workbench amounts and repairs. Multi-craft follows the configured
    /// amount, clamped to 2-100.
    /// </summary>
    [HarmonyPatch]
    internal static class WorkbenchPatches
    {
        /// <summary>
        /// Makes sure the change handler is added only once even though Awake runs for every
        /// InventoryGui; the handler reads InventoryGui.instance at the moment of each change.
        /// </summary>
        private static bool _subscribed;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Awake))]
        private static void SetCraftAmount(InventoryGui __instance)
        {
            ApplyCraftAmount(__instance);
            if (!_subscribed)
            {
                _subscribed = true;
                ConfigSync.Changed += () => ApplyCraftAmount(InventoryGui.instance);
            }
        }

        private static void ApplyCraftAmount(InventoryGui gui)
        {
            // Example: a setting of 1 becomes 2 and 500 becomes 100.
            if (gui != null)
                gui.m_multiCraftAmount = UnityEngine.Mathf.Clamp(Plugin.MultiCraftAmount.Value, 2, 100);
        }

        // Re-run the vanilla repair enough times to clear every worn item.
        private static readonly MethodInfo RepairOneItem =
            AccessTools.Method(typeof(InventoryGui), "RepairOneItem");
        private static readonly MethodInfo HaveRepairableItems =
            AccessTools.Method(typeof(InventoryGui), "HaveRepairableItems");
        private static readonly MethodInfo UpdateRepair =
            AccessTools.Method(typeof(InventoryGui), "UpdateRepair");

        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRepairPressed))]
        private static void RepairEverything(InventoryGui __instance)
        {
            // Runs after the game's own repair, so the loop starts with one item already fixed.
            if (Plugin.RepairEverythingAtOnce.Value) RepairAll(__instance);
        }

        // --- Repair everything when the station opens --------------------

        private static bool _repairOnOpen;

        /// <summary>
        /// Show arms a single repair and Hide disarms it, so each opening repairs at most once.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
        private static void StationOpened() { _repairOnOpen = true; }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
        private static void StationClosed() { _repairOnOpen = false; }

        // Waits until a crafting station is in use, so opening the inventory
        // alone repairs nothing; opening a station repairs once.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRepair))]
        private static void RepairWhenTheStationOpens(InventoryGui __instance)
        {
            // The flag stays set through each UpdateRepair call until a crafting station is in
            // use; if the feature is off or the check method is missing, it is dropped at once.
            if (!_repairOnOpen) return;
            if (Plugin.RepairOnOpeningAStation == null || !Plugin.RepairOnOpeningAStation.Value ||
                HaveRepairableItems == null)
            {
                _repairOnOpen = false;
                return;
            }
            if (Player.m_localPlayer == null || Player.m_localPlayer.GetCurrentCraftingStation() == null) return;
            _repairOnOpen = false;
            if ((bool)HaveRepairableItems.Invoke(__instance, null))
                RepairAll(__instance);
        }

        private static void RepairAll(InventoryGui gui)
        {
            Player player = Player.m_localPlayer;
            if (player == null || RepairOneItem == null || HaveRepairableItems == null) return;

            var worn = new System.Collections.Generic.List<ItemDrop.ItemData>();
            // Capped at 64 passes. Each pass compares worn counts before and after one repair: 3
            // going to 2 continues, while 3 staying at 3 stops.
            for (int pass = 0; pass < 64; pass++)
            {
                if (!(bool)HaveRepairableItems.Invoke(gui, null)) break;

                worn.Clear();
                player.GetInventory().GetWornItems(worn);
                int before = worn.Count;
                RepairOneItem.Invoke(gui, null);

                // HaveRepairableItems can still report something the vanilla
                // loop does not fix; stop rather than spinning.
                worn.Clear();
                player.GetInventory().GetWornItems(worn);
                if (worn.Count >= before) break;
            }
            // Refreshes the repair display once after the loop; it is skipped when that method was
            // not found.
            UpdateRepair?.Invoke(gui, null);
        }
    }
}
