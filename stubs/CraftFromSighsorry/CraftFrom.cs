// Stand-in for the CraftFrom mod published as sighsorry.CraftFrom, as 001_Groundwork reaches it:
// building counts and charges materials from the containers within range of the player. Its
// building patches (Harmony id "sighsorry.CraftFrom.Building") gather the nearby containers once per
// placement update, let HaveRequirements pass when bag and containers cover each requirement, and
// take the shortfall from the containers in ConsumeResources. API.TryGetBuildingRequirement quotes
// one requirement row.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CraftFrom
{
    [BepInPlugin(Guid, "CraftFrom", "1.0.0")]
    public sealed class CraftFromPlugin : BaseUnityPlugin
    {
        public const string Guid = "sighsorry.CraftFrom";
        public const string BuildingHarmonyId = "sighsorry.CraftFrom.Building";
        internal static ConfigEntry<float> Range;
        private Harmony harmony;

        private void Awake()
        {
            Range = Config.Bind("General", "ContainerRange", 20f, "Containers within this many metres of the player count as material sources.");
            harmony = new Harmony(BuildingHarmonyId);
            harmony.PatchAll(typeof(CraftFromPlugin).Assembly);
        }

        private void OnDestroy() => harmony?.UnpatchSelf();
    }

    public static class API
    {
        /// <summary>
        /// Quotes requirement row index of the piece: bag plus containers, the amount needed, and whether
        /// that covers it. False when the row does not exist or names no item.
        /// </summary>
        public static bool TryGetBuildingRequirement(Player player, Piece piece, int index, out int available, out int needed, out bool affordable)
        {
            available = 0; needed = 0; affordable = false;
            if (player == null || piece == null || piece.m_resources == null || index < 0 || index >= piece.m_resources.Length) return false;
            Piece.Requirement requirement = piece.m_resources[index];
            if (requirement?.m_resItem == null) return false;
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            needed = requirement.GetAmount(0);
            long stock = player.GetInventory().CountItems(name, -1, true) + Containers.Count(player, name);
            available = (int)Math.Min(int.MaxValue, stock);
            affordable = player.NoCostCheat() || available >= needed;
            return true;
        }
    }

    /// <summary>The containers within range: gathered once for a whole placement update, and fresh for each call outside one.</summary>
    internal static class Containers
    {
        private static Player cachedFor;
        private static List<Container> cached;

        internal static List<Container> Gather(Player player)
        {
            float range = CraftFromPlugin.Range?.Value ?? 20f;
            Vector3 at = player.transform.position;
            return UnityEngine.Object.FindObjectsOfType<Container>()
                .Where(c => Vector3.Distance(c.transform.position, at) <= range)
                .OrderBy(c => Vector3.Distance(c.transform.position, at)).ToList();
        }

        internal static void BeginPlacement(Player player) { cachedFor = player; cached = Gather(player); }
        internal static void EndPlacement() { cachedFor = null; cached = null; }

        internal static IEnumerable<Inventory> Of(Player player)
        {
            List<Container> containers = cachedFor == player && cached != null ? cached : Gather(player);
            return containers.Where(c => c != null).Select(c => c.GetInventory()).Where(i => i != null);
        }

        internal static long Count(Player player, string name) => Of(player).Sum(i => (long)i.CountItems(name, -1, true));

        internal static void Take(Player player, string name, int amount)
        {
            foreach (Inventory inventory in Of(player))
            {
                if (amount <= 0) return;
                int here = Math.Min(amount, inventory.CountItems(name, -1, true));
                if (here <= 0) continue;
                inventory.RemoveItem(name, here, -1);
                amount -= here;
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
    internal static class PlacementContainers
    {
        private static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) Containers.BeginPlacement(__instance);
        }

        private static void Finalizer() => Containers.EndPlacement();
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
    internal static class RequirementsFromContainers
    {
        private static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            if (__result || mode != Player.RequirementMode.CanBuild || piece?.m_resources == null) return;
            for (int i = 0; i < piece.m_resources.Length; i++)
            {
                if (piece.m_resources[i]?.m_resItem == null) continue;
                if (!API.TryGetBuildingRequirement(__instance, piece, i, out _, out _, out bool affordable) || !affordable) return;
            }
            __result = true;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
    internal static class ChargeContainers
    {
        /// <summary>What the bag lacks comes out of the containers; the game then takes the rest from the bag.</summary>
        private static void Prefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int multiplier)
        {
            if (requirements == null) return;
            foreach (Piece.Requirement requirement in requirements)
            {
                if (requirement?.m_resItem == null) continue;
                string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                int shortfall = requirement.GetAmount(qualityLevel) * multiplier - __instance.GetInventory().CountItems(name, -1, true);
                if (shortfall > 0) Containers.Take(__instance, name, shortfall);
            }
        }
    }
}
