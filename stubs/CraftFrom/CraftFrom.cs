// Stand-in for the CraftFrom mod (zenritor.CraftFrom), material contract 1, as 001_Groundwork reaches
// it: its public API counts a bill's materials in the player's bag (through the caller's filter)
// and in the containers within its range, and runs a material transaction: the caller's validate,
// apply (with a commit that charges the bag first, then the containers), rollback and completed.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace CraftFrom
{
    [BepInPlugin(Guid, "CraftFrom", "1.0.0")]
    public sealed class CraftFromPlugin : BaseUnityPlugin
    {
        public const string Guid = "zenritor.CraftFrom";
        internal static ConfigEntry<float> Range;

        private void Awake()
        {
            Range = Config.Bind("General", "ContainerRange", 20f, "Containers within this many metres of the player count as material sources.");
        }
    }

    public static class API
    {
        /// <summary>The material transaction contract this build offers.</summary>
        public static int MaterialContractVersion => 1;

        [ThreadStatic] private static bool currentCheated;

        /// <summary>Whether the transaction being committed right now was paid by a no-cost cheat.</summary>
        public static bool GetCurrentMaterialCheated() => currentCheated;

        /// <summary>How many whole bills (up to maximum) the bag and the nearby containers cover together.</summary>
        public static int GetAvailableMaterialUnits(Player player, string[] names, int[] amounts, int maximum,
            Func<ItemDrop.ItemData, bool> inventoryFilter)
        {
            if (player == null || names == null || amounts == null || names.Length != amounts.Length || maximum <= 0) return 0;
            if (player.NoCostCheat()) return maximum;
            long units = maximum;
            for (int i = 0; i < names.Length; i++)
            {
                if (amounts[i] <= 0) continue;
                long stock = Stock(player, names[i], inventoryFilter);
                units = Math.Min(units, stock / amounts[i]);
            }
            return (int)Math.Max(0, units);
        }

        /// <summary>
        /// Runs one transaction: when validate passes, apply gets the affordable units and a commit that
        /// charges them; an apply that throws is rolled back. completed always reports the units charged
        /// and, when none were, why. Disposing the handle before it runs cancels it.
        /// </summary>
        public static IDisposable RequestMaterialUse(Player player, string[] names, int[] amounts, int maximum,
            Func<ItemDrop.ItemData, bool> inventoryFilter, Func<bool> validate, Action<int, Action> apply,
            Action<int> rollback, Action<int, string> completed)
        {
            var request = new Request();
            int units = GetAvailableMaterialUnits(player, names, amounts, maximum, inventoryFilter);
            if (units <= 0) { completed?.Invoke(0, "Not enough materials."); return request; }
            if (validate != null && !validate()) { completed?.Invoke(0, "The request is no longer valid."); return request; }
            bool charged = false;
            void Commit()
            {
                if (charged || request.Disposed) return;
                charged = true;
                currentCheated = player.NoCostCheat();
                try
                {
                    if (!currentCheated)
                        for (int i = 0; i < names.Length; i++) Take(player, names[i], amounts[i] * units, inventoryFilter);
                }
                finally { currentCheated = false; }
            }
            try { apply(units, Commit); }
            catch (Exception)
            {
                rollback?.Invoke(units);
                completed?.Invoke(0, "The placement failed.");
                throw;
            }
            completed?.Invoke(charged ? units : 0, charged ? null : "Nothing was committed.");
            return request;
        }

        private sealed class Request : IDisposable
        {
            internal bool Disposed;
            public void Dispose() => Disposed = true;
        }

        internal static IEnumerable<Inventory> NearbyInventories(Player player)
        {
            float range = CraftFromPlugin.Range?.Value ?? 20f;
            Vector3 at = player.transform.position;
            return UnityEngine.Object.FindObjectsOfType<Container>()
                .Where(c => Vector3.Distance(c.transform.position, at) <= range)
                .OrderBy(c => Vector3.Distance(c.transform.position, at))
                .Select(c => c.GetInventory())
                .Where(i => i != null);
        }

        private static long Stock(Player player, string name, Func<ItemDrop.ItemData, bool> filter)
        {
            long total = player.GetInventory().GetAllItems().Where(i => Matches(i, name) && (filter == null || filter(i))).Sum(i => (long)i.m_stack);
            foreach (Inventory inventory in NearbyInventories(player))
                total += inventory.GetAllItems().Where(i => Matches(i, name)).Sum(i => (long)i.m_stack);
            return total;
        }

        /// <summary>Names are prefab names; a stack matches by its drop prefab or its item's prefab.</summary>
        private static bool Matches(ItemDrop.ItemData item, string name) =>
            item.m_dropPrefab != null && Utils.GetPrefabName(item.m_dropPrefab) == name;

        private static void Take(Player player, string name, int amount, Func<ItemDrop.ItemData, bool> filter)
        {
            foreach (Inventory inventory in new[] { player.GetInventory() }.Concat(NearbyInventories(player)))
            {
                bool bag = inventory == player.GetInventory();
                foreach (ItemDrop.ItemData item in inventory.GetAllItems().Where(i => Matches(i, name) && (!bag || filter == null || filter(i))).ToList())
                {
                    if (amount <= 0) return;
                    int taken = Math.Min(item.m_stack, amount);
                    inventory.RemoveItem(item, taken);
                    amount -= taken;
                }
            }
        }
    }
}
