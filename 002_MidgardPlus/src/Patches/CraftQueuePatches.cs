/*
 * Turns one craft the player presses into a queue of up to the configured count by watching the
 * game's craft timer. The press postfix records the recipe, the station and the count. The hooks
 * around UpdateRecipe compare the timer before and after each refresh, and a fall from running to
 * below zero counts as one finished craft. Trouble then checks whether the next craft can go
 * ahead: if so, the timer is set back to zero to start it; if not, Announce reports the outcome
 * and clears the shared state.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Patches
{
    /// <summary>
    /// Repeats a craft the configured number of times, stopping when the recipe changes, the player leaves the
    /// station, or materials or bag space run out.
    /// </summary>
    [HarmonyPatch]
    internal static class CraftQueuePatches
    {
        private static readonly AccessTools.FieldRef<InventoryGui, float> Timer = SafeAccess.FieldRef<InventoryGui, float>("m_craftTimer");
        private static readonly AccessTools.FieldRef<InventoryGui, global::Recipe> Recipe = SafeAccess.FieldRef<InventoryGui, global::Recipe>("m_craftRecipe");
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> Upgrade = SafeAccess.FieldRef<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");
        private static readonly AccessTools.FieldRef<InventoryGui, bool> Several = SafeAccess.FieldRef<InventoryGui, bool>("m_multiCrafting");

        /// <summary>
        /// All four field accessors must be non-null before any of them is called, and the patches
        /// check this before reading the game's fields.
        /// </summary>
        private static bool Ready { get { return Timer != null && Recipe != null && Upgrade != null && Several != null; } }

        private static int Wanted
        {
            // A missing setting gives 1, which QueueTheRest treats as no queue, and a setting of 0
            // or 500 is clamped to 1 or 100.
            get { return Plugin.CraftingQueueAmount == null ? 1 : Mathf.Clamp(Plugin.CraftingQueueAmount.Value, 1, 100); }
        }

        internal static bool Running { get { return _left > 0; } }

        private static Recipe _recipe;
        private static CraftingStation _station;
        /// <summary>
        /// The timer value seen by the UpdateRecipe prefix, or -1 when none was noted; a value
        /// below zero means no craft was running.
        /// </summary>
        private static float _before = -1f;
        private static int _left, _made;
        /// <summary>
        /// Set by the first caught error so later errors are not logged again, and Forget never
        /// clears it.
        /// </summary>
        private static bool _failed;

        private static void Forget() { _recipe = null; _station = null; _left = 0; _made = 0; }

        // After the game has started its own craft, queue the rest of the count.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
        private static void QueueTheRest(InventoryGui __instance)
        {
            // Any earlier queue is dropped on every press, even a press that does not start a new
            // queue.
            Forget();
            Player player = Player.m_localPlayer;
            int wanted = Wanted;
            if (wanted <= 1 || !Ready || __instance == null || player == null) return;
            // A negative timer means the game did not start a craft, and multi-crafting and
            // upgrades are left to the game.
            if (Timer(__instance) < 0f || Several(__instance) || Upgrade(__instance) != null
                || Recipe(__instance) == null) return;
            _recipe = Recipe(__instance);
            _station = player.GetCurrentCraftingStation();
            // The game's own press is the first craft; each finished turn counts down, that one too.
            _left = wanted;
            _made = 0;
        }

        // Right before it: if the timer has just run out, this is the turn that was finished.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        private static void NoteTimer(InventoryGui __instance) { _before = Ready && __instance != null ? Timer(__instance) : -1f; }

        /// <summary>
        /// With a count of 3, the press sets _left to 3. Each finished craft raises _made and
        /// lowers _left. After the first two, the timer is reset to 0 to craft again, and after the
        /// third, Announce reports 3 made.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        private static void CarryOn(InventoryGui __instance)
        {
            float before = _before;
            // Cleared at once so the next refresh cannot reuse this reading.
            _before = -1f;
            try
            {
                if (_left <= 0) return;
                if (!Ready || __instance == null) return;
                // Only when the timer was running and the game has just reset it - that turn's craft is done.
                if (before < 0f || Timer(__instance) >= 0f) return;
                _made++;
                _left--;
                // With no trouble and crafts still left, setting the timer to 0 makes the game run
                // the same recipe again.
                string trouble = Trouble(__instance);
                if (trouble != null) Announce(trouble);
                else if (_left <= 0) Announce(null);
                else Timer(__instance) = 0f;
            }
            catch (Exception error)
            {
                Forget();
                if (_failed) return;
                _failed = true;
                Plugin.Log.LogError("Crafting queue hit an error: " + error);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), "OnCraftCancelPressed")]
        private static void Cancelled() { if (_left > 0) Announce("rest_queue_cancelled"); }

        // Closing the menu drops the queue without a message.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
        private static void Closed() { Forget(); }

        /// <summary>
        /// Returns a message key for the first reason the next craft cannot go ahead, or null when
        /// it can, checking the player and recipe first, then the station, materials and bag space.
        /// </summary>
        private static string Trouble(InventoryGui gui)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || !InventoryGui.IsVisible()) return "rest_queue_stopped";
            if (_recipe == null || Recipe(gui) != _recipe || Upgrade(gui) != null) return "rest_queue_stopped";
            if (_station != null && player.GetCurrentCraftingStation() != _station) return "rest_queue_away";
            bool free = player.NoCostCheat() || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost));
            if (!free && !player.HaveRequirements(_recipe, false, 1, 1)) return "rest_queue_materials";
            int quality;
            ItemDrop.ItemData waybread;
            // Yield of one craft; for a recipe needing only one ingredient, a null out item stops
            // the queue below unless crafting is free.
            int yield = _recipe.GetAmount(1, out quality, out waybread, 1);
            if (_recipe.m_item == null || !player.GetInventory().CanAddItem(_recipe.m_item.gameObject, yield)) return "rest_queue_full";
            if (_recipe.m_requireOnlyOneIngredient && waybread == null && !free) return "rest_queue_materials";
            return null;
        }

        private static void Announce(string trouble)
        {
            // The counts are copied before Forget clears them, and when nothing was made no
            // message is shown.
            int made = _made;
            int left = _left;
            Player player = Player.m_localPlayer;
            Forget();
            if (player == null) return;
            if (made <= 0) return;
            player.Message(MessageHud.MessageType.TopLeft, trouble == null || left <= 0
                ? Loc.Plural("rest_queue_done", made)
                : Loc.T(trouble, made, left));
        }
    }
}
