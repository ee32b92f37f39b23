/*
 * Hooks game methods with Harmony and holds the per-piece state for terrain pieces that accept any
 * one of several single-item costs. The top-level patches forward to TerrainToolRangeSystem; the
 * TerrainOp patch brackets Awake with a prepare step and a restore step. TerrainAlternativeCost
 * keeps one candidate per cost and quotes each through TerrainCostProviders. It then picks one and
 * writes that bill into the piece's resources, so the game's normal requirement code sees it. Its
 * nested patches refresh that choice during placement and requirement checks, while the querying
 * flag and the static placing field stop those checks from starting a refresh of their own.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Groundwork
{
    [HarmonyPatch(typeof(Player), nameof(Player.SetPlaceMode))]
    internal static class PlayerSetPlaceModeTerrainToolRangePatch
    {
        private static void Postfix(Player __instance)
        {
            TerrainToolRangeSystem.ApplyToPlayerBuildPieces(__instance);
        }
    }

    [HarmonyPatch(typeof(TerrainOp), nameof(TerrainOp.Awake))]
    internal static class TerrainOpAwakeTerrainToolRangePatch
    {
        private static void Prefix(
            TerrainOp __instance,
            out TerrainToolRangeSystem.TerrainOpSettingsState __state)
        {
            __state = TerrainToolRangeSystem.PrepareTerrainOp(__instance);
            ValheimCuisineCompat.CaptureRetill(__instance);
        }

        /// <summary>
        /// A Harmony finalizer runs even if Awake throws, so the state captured by the prefix is
        /// restored either way.
        /// </summary>
        private static void Finalizer(
            TerrainOp __instance,
            TerrainToolRangeSystem.TerrainOpSettingsState __state)
        {
            TerrainToolRangeSystem.RestoreTerrainOp(__instance, __state);
        }
    }

    [HarmonyPatch(
        typeof(Player),
        nameof(Player.HaveRequirements),
        new[] { typeof(Piece), typeof(Player.RequirementMode) })]
    internal static class PlayerHaveRequirementsTerrainToolRangePatch
    {
        private static void Postfix(
            Player __instance,
            Piece piece,
            Player.RequirementMode mode,
            ref bool __result)
        {
            TerrainToolRangeSystem.CheckDynamicRequirements(__instance, piece, mode, ref __result);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.HaveStamina))]
    internal static class CharacterHaveStaminaTerrainToolRangePatch
    {
        private static void Postfix(Character __instance, ref bool __result)
        {
            TerrainToolRangeSystem.CheckDynamicStamina(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetBuildStamina))]
    internal static class PlayerGetBuildStaminaTerrainToolRangePatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            TerrainToolRangeSystem.ApplyDynamicBuildStamina(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetPlaceDurability))]
    internal static class PlayerGetPlaceDurabilityTerrainToolRangePatch
    {
        private static void Postfix(
            Player __instance,
            ItemDrop.ItemData tool,
            ref float __result)
        {
            TerrainToolRangeSystem.ApplyDynamicPlaceDurability(__instance, tool, ref __result);
        }
    }

    internal sealed class TerrainAlternativeCost
    {
        /// <summary>
        /// One alternative: a one-element bill for the piece, plus its last quoted stock and needed
        /// amount, which Refresh overwrites.
        /// </summary>
        internal sealed class Candidate
        {
            internal readonly Piece.Requirement[] Bill;
            internal readonly string Name;
            internal int Stock;
            internal int Needed;

            public Candidate(Piece.Requirement requirement)
            {
                Bill = new[] { requirement };
                Name = requirement.m_resItem.m_itemData.m_shared.m_name;
            }
        }

        private readonly Piece piece;
        /// <summary>
        /// lastPlayer and nextQuote throttle Refresh. querying blocks reentry while a refresh runs,
        /// and placing is the cost whose placement update is in progress.
        /// </summary>
        private Player lastPlayer;
        private float nextQuote;
        private bool querying;
        private static TerrainAlternativeCost placing;

        internal Candidate[] Rows { get; private set; }
        internal int Selected { get; private set; }
        /// <summary>
        /// Revision goes up whenever prices, quotes or the selection change. The HUD compares it to
        /// decide whether to redraw.
        /// </summary>
        internal int Revision { get; private set; }

        public TerrainAlternativeCost(Piece piece)
        {
            this.piece = piece;
            Rows = System.Array.Empty<Candidate>();
            Selected = -1;
        }

        /// <summary>
        /// Needed starts at the listed amount until the first quote. Clearing lastPlayer makes the
        /// next Refresh run at once.
        /// </summary>
        internal void SetPrices(Piece.Requirement[] rows)
        {
            Rows = System.Array.ConvertAll(rows, row => new Candidate(row) { Needed = row.m_amount });
            Selected = -1;
            ++Revision;
            lastPlayer = null;
            Publish();
        }

        /// <summary>
        /// The selected bill becomes the piece's resources, or the first row's bill when nothing is
        /// selected. With no rows, the resources become an empty array.
        /// </summary>
        private void Publish()
        {
            piece.m_resources = Rows.Length == 0
                ? System.Array.Empty<Piece.Requirement>()
                : Rows[Math.Max(0, Selected)].Bill;
        }

        internal void Refresh(Player player, bool force = false)
        {
            // Skipped when nested or throttled: an unforced call for the same player within 0.2
            // seconds of the last quote does nothing.
            if (!player || querying || ReferenceEquals(placing, this)
                || (!force && lastPlayer == player && Time.unscaledTime < nextQuote))
            {
                return;
            }
            querying = true;
            try
            {
                int first = -1, preferred = -1, order = int.MaxValue;
                Inventory bag = player.GetInventory();
                for (int i = 0; i < Rows.Length; ++i)
                {
                    Candidate row = Rows[i];
                    int stock = 0, visual = int.MaxValue;
                    // Counts only inventory stacks at or above the current world level that are
                    // not locked, and records the lowest slot index among them. Example: grid
                    // width 8 and a stack at x 3, y 1 give index 11.
                    foreach (ItemDrop.ItemData item in bag.GetAllItems())
                    {
                        if (item.m_shared.m_name == row.Name && item.m_stack > 0 && item.m_worldLevel >= Game.m_worldLevel
                            && !TerrainCostProviders.Locked(item))
                        {
                            stock += item.m_stack;
                            visual = Math.Min(visual, item.m_gridPos.y * bag.GetWidth() + item.m_gridPos.x);
                        }
                    }
                    // Quote may raise stock with container items or lower needed with discounts.
                    // Any change bumps Revision so the HUD redraws.
                    bool affordable = TerrainCostProviders.Quote(player, piece, row.Bill, stock, out int provided, out int needed);
                    if (row.Stock != provided || row.Needed != needed)
                    {
                        ++Revision;
                    }
                    row.Stock = provided;
                    row.Needed = needed;
                    // A row that needs nothing is never selected.
                    if (row.Needed <= 0)
                    {
                        continue;
                    }
                    if (affordable)
                    {
                        if (first < 0)
                        {
                            first = i;
                        }
                        // Among affordable rows, the earliest-slot row the inventory alone covers
                        // wins; otherwise the first affordable row wins. Example: wood held in
                        // slot 5 and stone only in chests, both affordable, selects wood. If both
                        // are only in chests, the earlier row wins. With none affordable, Selected
                        // becomes -1.
                        if (stock >= row.Needed && visual < order)
                        {
                            order = visual;
                            preferred = i;
                        }
                    }
                }
                int selected = preferred >= 0 ? preferred : first;
                if (Selected != selected)
                {
                    ++Revision;
                }
                Selected = selected;
                Publish();
                lastPlayer = player;
                nextQuote = Time.unscaledTime + 0.2f;
            }
            finally
            {
                querying = false;
            }
        }

        /// <summary>
        /// Building is free under the no-cost cheat, or when the piece's free-build global key is
        /// set.
        /// </summary>
        internal static bool Free(Player player, Piece piece)
        {
            return player.NoCostCheat()
                || (ZoneSystem.instance
                    && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()));
        }

        /// <summary>
        /// Acts only on the local player's outermost placement update with a build tool out.
        /// Setting placing marks this cost as busy, so requirement checks inside the update don't
        /// refresh it again. The finalizer restores the previous value even on exception.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Minor Code Smell", "S1172")]
        private static class Placement
        {
            [HarmonyBefore("sighsorry.CraftFrom.Building")]
            private static void Prefix(Player __instance, out TerrainAlternativeCost __state)
            {
                __state = placing;
                if (placing != null || __instance != Player.m_localPlayer
                    || !__instance.GetBuildTool())
                {
                    return;
                }
                TerrainAlternativeCost cost = TerrainToolRangeSystem.AlternativesFor(__instance.GetSelectedPiece());
                if (cost == null)
                {
                    return;
                }
                // A press of a place button forces a fresh quote, so the cost paid matches current
                // stock rather than a quote up to 0.2 seconds old.
                bool request = ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyPlace");
                cost.Refresh(__instance, request);
                placing = cost;
            }

            private static void Finalizer(TerrainAlternativeCost __state)
            {
                placing = __state;
            }
        }

        [HarmonyPatch(
            typeof(Player),
            nameof(Player.HaveRequirements),
            new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static class Requirements
        {
            [HarmonyAfter("sighsorry.CraftFrom.Building")]
            [HarmonyBefore(PathOfValheimanCompatSystem.PluginGuid)]
            private static void Prefix(Player __instance, Piece piece, Player.RequirementMode mode, out Piece.Requirement[] __state)
            {
                __state = null;
                TerrainAlternativeCost cost = TerrainToolRangeSystem.AlternativesFor(piece);
                if (cost == null || __instance != Player.m_localPlayer || cost.querying)
                {
                    return;
                }
                // For CanBuild, the refresh itself publishes the selected bill into the piece
                // before the game checks it.
                if (mode == Player.RequirementMode.CanBuild)
                {
                    cost.Refresh(__instance);
                    return;
                }
                // For other modes, the first row the player knows, or holds any of, is swapped in
                // temporarily. The original is kept in __state for the finalizer.
                foreach (Candidate row in cost.Rows)
                {
                    if (mode == Player.RequirementMode.IsKnown
                        ? __instance.IsKnownMaterial(row.Name)
                        : __instance.GetInventory().HaveItem(row.Name))
                    {
                        __state = piece.m_resources;
                        piece.m_resources = row.Bill;
                        return;
                    }
                }
                return;
            }

            [HarmonyAfter(TerrainCostProviders.AzuGuid)]
            private static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
            {
                if (!__result || __instance != Player.m_localPlayer)
                {
                    return;
                }
                TerrainAlternativeCost cost = TerrainToolRangeSystem.AlternativesFor(piece);
                if (cost == null || cost.querying)
                {
                    return;
                }
                // Turns a passing check into a failure when no alternatives exist, or when a
                // CanBuild check must be paid for and no row is affordable.
                if (cost.Rows.Length == 0 || (mode is Player.RequirementMode.CanBuild && cost.Selected == -1 && !Free(__instance, piece)))
                {
                    __result = false;
                }
            }

            [HarmonyAfter(PathOfValheimanCompatSystem.PluginGuid)]
            private static void Finalizer(Piece piece, Piece.Requirement[] __state)
            {
                if (__state != null)
                {
                    piece.m_resources = __state;
                }
            }
        }
    }
}
