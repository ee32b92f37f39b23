/*
 * Quotes stock and needed amount for one single-item terrain cost, using optional plugins found
 * through BepInEx and bound by reflection. Initialize binds either CraftFrom's building quote or,
 * if that plugin is absent, a container-stock counter for AzuCraftyBoxes. From Path of Valheiman
 * it binds a locked-slot test and, only when that plugin's Have prefix is on HaveRequirements, a
 * cost reduction. Quote combines whatever is bound with the inventory count it receives. A failure
 * while binding the first two providers, or while quoting, clears every binding, so quotes fall
 * back to the inventory alone.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace Groundwork
{
    internal static class TerrainCostProviders
    {
        internal const string AzuGuid = "Azumatt.AzuCraftyBoxes";
        private delegate bool BuildingQuote(Player player, Piece piece, int index,
            out int available, out int needed, out bool affordable);
        /// <summary>
        /// Each delegate stays null when its plugin is missing or binding failed. Clear resets all
        /// five.
        /// </summary>
        private static BuildingQuote craftFrom;
        private static Func<Player, ItemDrop, int> azuStock;
        private static Func<Player, float> reduction;
        private static Func<Piece.Requirement[], float, Piece.Requirement[]> discounted;
        private static Func<ItemDrop.ItemData, bool> lockedSlot;

        internal static void Initialize()
        {
            // Starting from nothing means a repeated Initialize never keeps bindings from an
            // earlier run.
            Clear();
            try
            {
                // CraftFrom takes precedence; the AzuCraftyBoxes counter is bound only when
                // CraftFrom is absent.
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(
                        "sighsorry.CraftFrom", out BepInEx.PluginInfo craft))
                {
                    Type type = craft.Instance.GetType().Assembly.GetType("CraftFrom.API", true);
                    craftFrom = Bind<BuildingQuote>(type, "TryGetBuildingRequirement");
                }
                else if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(
                             AzuGuid, out BepInEx.PluginInfo azu))
                {
                    Assembly assembly = azu.Instance.GetType().Assembly;
                    Type icontainer = assembly.GetType("AzuCraftyBoxes.IContainers.IContainer", true);
                    // BindAzu is made generic over the plugin's container interface, which is
                    // found only at run time, so its delegates can be typed with that interface.
                    MethodInfo method = typeof(TerrainCostProviders)
                        .GetMethod(nameof(BindAzu), BindingFlags.NonPublic | BindingFlags.Static)
                        .MakeGenericMethod(icontainer);
                    azuStock = (Func<Player, ItemDrop, int>)method.Invoke(null, new object[] { assembly });
                }
            }
            catch (Exception error)
            {
                // A failed CraftFrom or AzuCraftyBoxes binding clears everything, but the Path of
                // Valheiman part below still runs.
                Disable(error);
            }

            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(
                    PathOfValheimanCompatSystem.PluginGuid, out BepInEx.PluginInfo pot)
                || pot.Instance.GetType().Assembly.GetType("PassiveTree.BuildingEconomy") is not Type
                    buildingEconomy)
            {
                return;
            }
            try
            {
                // The locked-slot test is bound only when CraftFrom is bound.
                if (craftFrom != null && pot.Instance.GetType().Assembly.GetType("PassiveTree.ThrownSlots")
                        is Type ammoSlots)
                {
                    lockedSlot = Bind<Func<ItemDrop.ItemData, bool>>(ammoSlots, "Locked");
                }
                MethodInfo have = AccessTools.DeclaredMethod(
                    typeof(Player),
                    nameof(Player.HaveRequirements),
                    new[] { typeof(Piece), typeof(Player.RequirementMode) });
                Type hook = buildingEconomy.GetNestedType("Have", BindingFlags.Public | BindingFlags.NonPublic);
                Patches patches = Harmony.GetPatchInfo(have);
                // Discounts are bound only when Path of Valheiman's nested Have hook is already a
                // prefix on HaveRequirements. Otherwise the method returns without a reduction.
                bool first = patches == null || !patches.Prefixes.Any(
                    patch => patch.owner == PathOfValheimanCompatSystem.PluginGuid
                        && patch.PatchMethod.DeclaringType == hook);
                if (first)
                {
                    return;
                }
                reduction = Bind<Func<Player, float>>(buildingEconomy, "Reduction");
                discounted = Bind<Func<Piece.Requirement[], float, Piece.Requirement[]>>(
                    buildingEconomy, "Requirements");
            }
            catch (Exception error)
            {
                // Failures here only log, leaving any CraftFrom, AzuCraftyBoxes and locked-slot
                // bindings in place.
                GroundworkPlugin.ModLogger.LogWarning(
                    "Terrain alternative discounts unavailable: "
                    + error.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Finds a static or instance method of any visibility. For an instance method,
        /// CreateDelegate yields an open delegate whose first parameter is the target, as with
        /// GetPrefabName on a container below. A missing method throws MissingMethodException,
        /// which the callers' catch blocks handle.
        /// </summary>
        private static T Bind<T>(Type type, string method) where T : Delegate
        {
            return (T)Delegate.CreateDelegate(typeof(T),
                type.GetMethod(method,
                               BindingFlags.Public
                               | BindingFlags.NonPublic
                               | BindingFlags.Static
                               | BindingFlags.Instance)
                ?? throw new MissingMethodException(type.FullName, method));
        }

        private static Func<Player, ItemDrop, int> BindAzu<T>(Assembly assembly) where T : class
        {
            Type api = assembly.GetType("AzuCraftyBoxes.API", true);
            Func<Player, float, System.Collections.Generic.List<T>> nearby =
                (Func<Player, float, System.Collections.Generic.List<T>>)
                api.GetMethod("GetNearbyContainers")
                   .MakeGenericMethod(typeof(Player))
                   .CreateDelegate(typeof(Func<Player, float, System.Collections.Generic.List<T>>));
            Type settings = assembly.GetType("AzuCraftyBoxes.AzuCraftyBoxesPlugin", true);
            // The range setting is kept as the config entry itself and read on each call, so a
            // changed value applies without rebinding.
            BepInEx.Configuration.ConfigEntry<float> range = (BepInEx.Configuration.ConfigEntry<float>)
                settings.GetField("mRange").GetValue(null);
            Func<bool> prevent = Bind<Func<bool>>(
                assembly.GetType("AzuCraftyBoxes.Util.Functions.MiscFunctions", true),
                "ShouldPrevent");
            Func<int, int> takeable = Bind<Func<int, int>>(
                assembly.GetType("AzuCraftyBoxes.Util.Functions.Boxes", true),
                "CheckAndDecrement");
            Func<string, string, bool> allowed = Bind<Func<string, string, bool>>(
                api,
                "CanItemBePulled");
            Func<T, string> name = Bind<Func<T, string>>(typeof(T), "GetPrefabName");
            Func<T, string, int> count = Bind<Func<T, string, int>>(typeof(T), "ItemCount");
            // Returns 0 while the plugin's ShouldPrevent check holds. Otherwise it sums, over
            // containers in range that may give this item, the non-negative result of
            // CheckAndDecrement on each container's count. The sum is held in a long and clamped
            // to int.MaxValue.
            return (player, item) =>
            {
                if (prevent())
                {
                    return 0;
                }
                long total = 0;
                foreach (T container in nearby(player, range.Value))
                {
                    if (container != null && allowed(name(container), item.name))
                    {
                        total += Math.Max(0, takeable(count(container, item.m_itemData.m_shared.m_name)));
                    }
                }
                return (int)Math.Min(int.MaxValue, total);
            };
        }

        /// <summary>
        /// Returns whether the bill is affordable and reports stock and needed. It starts from the
        /// inventory count bag and the bill's amount. A successful CraftFrom quote replaces all
        /// three values; otherwise a Path of Valheiman reduction can lower needed and
        /// AzuCraftyBoxes containers can add to stock.
        /// </summary>
        internal static bool Quote(
            Player player,
            Piece piece,
            Piece.Requirement[] bill,
            int bag,
            out int stock,
            out int needed)
        {
            stock = bag;
            needed = bill[0].m_amount;
            // The external checks read the piece's own resources, so the single-item bill is
            // swapped in and the finally block always puts the original back.
            Piece.Requirement[] original = piece.m_resources;
            try
            {
                if (craftFrom != null)
                {
                    piece.m_resources = bill;
                    if (craftFrom(player, piece, 0, out int provided, out int required, out bool affordable))
                    {
                        stock = provided;
                        needed = required;
                        return affordable;
                    }
                }
                float multiplier = reduction?.Invoke(player) ?? 0f;
                if (discounted != null && multiplier > 0f)
                {
                    needed = discounted(bill, multiplier)[0].GetAmount(0);
                }
                if (azuStock != null)
                {
                    // Example: bag 3, needed 5 and containers 4 give stock 7. Because the bag
                    // alone falls short, the game's own CanBuild check must confirm it; if that
                    // check refuses, stock drops back to 3 and the quote fails.
                    stock = (int)Math.Min(int.MaxValue, bag + (long)azuStock(player, bill[0].m_resItem));
                    if (bag < needed && stock >= needed)
                    {
                        piece.m_resources = bill;
                        // This nested call reaches the HaveRequirements patches, which skip their
                        // work while Refresh has querying set.
                        if (!player.HaveRequirements(piece, Player.RequirementMode.CanBuild))
                        {
                            stock = bag;
                        }
                    }
                }
            }
            catch (Exception error)
            {
                // After a failure the result rests on the inventory count alone, still compared
                // with a needed value that may already be discounted.
                Disable(error);
                stock = bag;
            }
            finally
            {
                piece.m_resources = original;
            }
            return stock >= needed;
        }

        private static void Disable(Exception error)
        {
            Clear();
            GroundworkPlugin.ModLogger.LogWarning(
                "Using inventory-only quotes for terrain alternatives: "
                + error.GetBaseException().Message);
        }

        /// <summary>
        /// Without a bound Path of Valheiman test, no item counts as locked.
        /// </summary>
        internal static bool Locked(ItemDrop.ItemData item) => lockedSlot?.Invoke(item) ?? false;

        internal static void Clear()
        {
            craftFrom = null;
            azuStock = null;
            reduction = null;
            discounted = null;
            lockedSlot = null;
        }
    }
}
