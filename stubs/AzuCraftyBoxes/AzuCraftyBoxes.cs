// Stand-in for the AzuCraftyBoxes mod (Azumatt.AzuCraftyBoxes), as 001_Groundwork reaches it:
// building pulls materials from the containers within mRange of the player. Its patches (Harmony id
// "Azumatt.AzuCraftyBoxes") let HaveRequirements pass when bag and containers cover each
// requirement and take the shortfall from the containers in ConsumeResources. Its settings: the
// range, a switch that prevents pulling, per-container exclusions and a count left in each box.
using System;
using System.Collections.Generic;
using System.Linq;
using AzuCraftyBoxes.IContainers;
using AzuCraftyBoxes.Util.Functions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AzuCraftyBoxes
{
    [BepInPlugin(ModGUID, "AzuCraftyBoxes", "1.0.0")]
    public sealed class AzuCraftyBoxesPlugin : BaseUnityPlugin
    {
        public const string ModGUID = "Azumatt.AzuCraftyBoxes";
        public static ConfigEntry<float> mRange;
        internal static ConfigEntry<bool> PreventPulling;
        internal static ConfigEntry<string> Excluded;
        internal static ConfigEntry<int> LeaveInBox;
        private Harmony harmony;

        private void Awake()
        {
            mRange = Config.Bind("General", "ContainerRange", 20f, "Containers within this many metres of the player are pulled from.");
            PreventPulling = Config.Bind("General", "PreventPulling", false, "While on, nothing is pulled from containers.");
            Excluded = Config.Bind("General", "Excluded", "", "container:item prefab pairs (comma separated) that are never pulled.");
            LeaveInBox = Config.Bind("General", "LeaveInBox", 0, "Items of each kind left in a container when pulling.");
            harmony = new Harmony(ModGUID);
            harmony.PatchAll(typeof(AzuCraftyBoxesPlugin).Assembly);
        }

        private void OnDestroy() => harmony?.UnpatchSelf();
    }

    public static class API
    {
        /// <summary>The containers within range of the object, nearest first.</summary>
        public static List<IContainer> GetNearbyContainers<T>(T gameObject, float rangeToUse) where T : Component
        {
            Vector3 at = gameObject.transform.position;
            return UnityEngine.Object.FindObjectsOfType<Container>()
                .Where(c => c.GetInventory() != null && Vector3.Distance(c.transform.position, at) <= rangeToUse)
                .OrderBy(c => Vector3.Distance(c.transform.position, at))
                .Select(c => (IContainer)new VanillaContainer(c)).ToList();
        }

        /// <summary>False for a container and item pair listed in the exclusions.</summary>
        public static bool CanItemBePulled(string container, string prefab)
        {
            string pair = container + ":" + prefab;
            return !(AzuCraftyBoxesPlugin.Excluded?.Value ?? "").Split(',')
                .Any(entry => string.Equals(entry.Trim(), pair, StringComparison.OrdinalIgnoreCase));
        }

        internal static int Pullable(Player player, ItemDrop item)
        {
            if (MiscFunctions.ShouldPrevent()) return 0;
            long total = 0;
            string name = item.m_itemData.m_shared.m_name;
            foreach (IContainer container in GetNearbyContainers(player, AzuCraftyBoxesPlugin.mRange.Value))
                if (CanItemBePulled(container.GetPrefabName(), item.name))
                    total += Boxes.CheckAndDecrement(container.ItemCount(name));
            return (int)Math.Min(int.MaxValue, total);
        }

        internal static void Pull(Player player, ItemDrop item, int amount)
        {
            string name = item.m_itemData.m_shared.m_name;
            foreach (IContainer container in GetNearbyContainers(player, AzuCraftyBoxesPlugin.mRange.Value))
            {
                if (amount <= 0) return;
                if (!CanItemBePulled(container.GetPrefabName(), item.name)) continue;
                int take = Math.Min(amount, Boxes.CheckAndDecrement(container.ItemCount(name)));
                if (take > 0) amount -= container.RemoveItem(name, take);
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
    internal static class RequirementsFromContainers
    {
        private static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            if (__result || mode != Player.RequirementMode.CanBuild || piece?.m_resources == null || MiscFunctions.ShouldPrevent()) return;
            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                if (requirement?.m_resItem == null) continue;
                int bag = __instance.GetInventory().CountItems(requirement.m_resItem.m_itemData.m_shared.m_name, -1, true);
                if ((long)bag + API.Pullable(__instance, requirement.m_resItem) < requirement.GetAmount(0)) return;
            }
            __result = true;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
    internal static class ChargeContainers
    {
        /// <summary>What the bag lacks is pulled from the containers; the game then takes the rest from the bag.</summary>
        private static void Prefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int multiplier)
        {
            if (requirements == null || MiscFunctions.ShouldPrevent()) return;
            foreach (Piece.Requirement requirement in requirements)
            {
                if (requirement?.m_resItem == null) continue;
                int bag = __instance.GetInventory().CountItems(requirement.m_resItem.m_itemData.m_shared.m_name, -1, true);
                int shortfall = requirement.GetAmount(qualityLevel) * multiplier - bag;
                if (shortfall > 0) API.Pull(__instance, requirement.m_resItem, shortfall);
            }
        }
    }
}

namespace AzuCraftyBoxes.IContainers
{
    public interface IContainer
    {
        string GetPrefabName();
        /// <summary>How many of the item (by its shared name) the container holds.</summary>
        int ItemCount(string name);
        /// <summary>Takes up to amount of the item; returns how many were taken.</summary>
        int RemoveItem(string name, int amount);
    }

    internal sealed class VanillaContainer : IContainer
    {
        private readonly Container container;
        internal VanillaContainer(Container container) { this.container = container; }
        public string GetPrefabName() => Utils.GetPrefabName(container.gameObject);
        public int ItemCount(string name) => container.GetInventory().CountItems(name, -1, true);
        public int RemoveItem(string name, int amount)
        {
            int taken = Math.Min(amount, ItemCount(name));
            if (taken > 0) container.GetInventory().RemoveItem(name, taken, -1);
            return taken;
        }
    }
}

namespace AzuCraftyBoxes.Util.Functions
{
    public static class MiscFunctions
    {
        public static bool ShouldPrevent() => AzuCraftyBoxesPlugin.PreventPulling?.Value == true;
    }

    public static class Boxes
    {
        /// <summary>The part of a container's count that may be pulled: the count less what is left in the box.</summary>
        public static int CheckAndDecrement(int count) => Math.Max(0, count - Math.Max(0, AzuCraftyBoxesPlugin.LeaveInBox?.Value ?? 0));
    }
}
