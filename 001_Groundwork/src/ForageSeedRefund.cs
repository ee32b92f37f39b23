/*
 * Records which single seed item paid for a cultivated plant as a hash on the plant's ZDO, and on
 * the server drops one of that seed when the plant is destroyed. Placements costing exactly one
 * seed are queued for one player within one frame. A prefix/finalizer pair on
 * Player.ConsumeResources measures how many of that seed actually left the inventory and tags that
 * many queued plants, newest first. Mass-planted pieces are tagged directly. Client patches on
 * ZDOMan send a tagged plant's pending data before its destroy message, so the server's
 * HandleDestroyedZDO patch can read the tag and spawn the refund.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using static CheatUtils;
using static ItemDrop;
using static Piece;

namespace Groundwork {

internal static class ForageSeedRefund {
    private static readonly int SeedKey = "Groundwork.Cultivation.PaidSeed".GetStableHashCode();
    /// <summary>
    /// Queue entries hold placement order, plant id and seed item, and are valid only for _payer
    /// during _frame.
    /// </summary>
    private static readonly List<(long Order, ZDOID Plant, ItemDrop Seed)> AwaitingPayment = new List<(long, ZDOID, ItemDrop)>();
    private static long _placementOrder;
    private static int _frame;
    private static Player _payer;
    private static BagDebit _currentDebit;

    /// <summary>
    /// Represents one ConsumeResources call in progress, stacked through Parent when calls nest.
    /// Before is the seed count at entry, and LastPlant caps which placements this call may pay
    /// for. NestedRemoval collects items removed by inner calls for the same player and seed, so
    /// they are not credited twice.
    /// </summary>
    private sealed class BagDebit {
        internal readonly Player Payer;
        internal readonly ItemDrop Seed;
        internal readonly int Before;
        internal readonly long LastPlant;
        internal readonly BagDebit Parent;
        internal int NestedRemoval;
        public BagDebit(Player payer, ItemDrop seed, int before, BagDebit parent) {
            Payer = payer; Seed = seed; Before = before; LastPlant = _placementOrder; Parent = parent;
        }
    }

    internal static void TrackPlacement(Player player, Piece placed, ZDO state, Requirement[] cost) {
        // Only a cost of exactly one seed item counts, and nothing is tracked under the no-cost
        // cheat or the free-build global key.
        if (cost.Length != 1 || cost[0].m_resItem == null || cost[0].m_amount != 1 ||
            player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(placed.FreeBuildKey())) return;
        if (MassPlantingSystem.HasCommittedCultivationSeed(placed.gameObject)) {
            state.Set(SeedKey, cost[0].m_resItem.name.GetStableHashCode());
            return;
        }
        // A new payer or a new frame discards the previous queue.
        if (_payer != player || _frame != Time.frameCount) ClearPayments();
        _payer = player; _frame = Time.frameCount;
        AwaitingPayment.Add((++_placementOrder, state.m_uid, cost[0].m_resItem));
    }

    internal static void ClearPayments() { AwaitingPayment.Clear(); _payer = null; }
    internal static void EndPlayerUpdate(Player player) { if (player == _payer) ClearPayments(); }

    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
    private static class BagPayment {
        [HarmonyPriority(Priority.VeryHigh)]
        private static void Prefix(Player __instance, Requirement[] requirements, int qualityLevel, int multiplier, out BagDebit __state) {
            __state = null;
            // Only a single one-item requirement at quality 0, paid by the queued player in the
            // same frame, is measured.
            if (_payer != __instance || _frame != Time.frameCount || qualityLevel != 0 || multiplier <= 0 ||
                requirements.Length != 1 || requirements[0].m_amount != 1) return;
            ItemDrop seed = requirements[0].m_resItem;
            foreach (var tracked in AwaitingPayment)
                if (tracked.Seed == seed) {
                    // Pushes a new debit onto the stack only when the seed matches a queued
                    // placement.
                    __state = _currentDebit = new BagDebit(__instance, seed,
                        __instance.GetInventory().CountItems(seed.m_itemData.m_shared.m_name), _currentDebit);
                    break;
                }
        }

        private static void Finalizer(Player __instance, int multiplier, BagDebit __state) {
            if (__state == null) return;
            // Pops this debit before crediting ancestors, even if the call threw.
            _currentDebit = __state.Parent;
            ItemDrop seed = __state.Seed;
            // Counts seeds that actually left the inventory; the clamp keeps it at least 0 if the
            // count rose.
            int removed = Math.Max(0, __state.Before -
                __instance.GetInventory().CountItems(seed.m_itemData.m_shared.m_name));
            // Only the nearest enclosing debit for the same player and seed absorbs this removal.
            for (BagDebit ancestor = __state.Parent; ancestor != null; ancestor = ancestor.Parent) {
                if (ancestor.Payer != __instance || ancestor.Seed != seed) continue;
                ancestor.NestedRemoval += removed;
                break;
            }
            if (__instance != _payer || _frame != Time.frameCount) return;
            // The bag API receives a multiplier, but build requirements are one item per placed piece.
            int assigned = Math.Min(removed - __state.NestedRemoval, multiplier);
            for (int i = AwaitingPayment.Count - 1; i >= 0 && assigned > 0; i--) {
                var tracked = AwaitingPayment[i];
                // Placements made after this call began are not paid by it.
                if (tracked.Seed != seed || tracked.Order > __state.LastPlant) continue;
                ZDO zdo = ZDOMan.instance.GetZDO(tracked.Plant);
                // Only the owner writes the tag, but the entry is consumed either way.
                if (zdo != null && zdo.IsOwner())
                    zdo.Set(SeedKey, seed.name.GetStableHashCode());
                AwaitingPayment.RemoveAt(i);
                assigned--;
            }
            if (AwaitingPayment.Count == 0) ClearPayments();
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.EndUpdateRemovePiece))]
    private static class FinishBuildInput {
        private static void Postfix(Player __instance) => EndPlayerUpdate(__instance);
    }

    [HarmonyPatch(typeof(ZDOMan), "FlushClientObjects")]
    private static class SendRemovalOnLogout {
        private static readonly System.Action<ZDOMan> SendDestroyed =
            AccessTools.MethodDelegate<System.Action<ZDOMan>>(
                AccessTools.DeclaredMethod(typeof(ZDOMan), "SendDestroyed"));

        private static void Postfix(ZDOMan __instance, List<ZDOID> ___m_destroySendList, HashSet<ZDOID> ___m_clientChangeQueue) {
            foreach (ZDOID uid in ___m_destroySendList) {
                // During the logout flush, one tagged destroyed plant with no pending change is
                // enough to send the destroy batch right away.
                if (!___m_clientChangeQueue.Contains(uid) && (__instance.GetZDO(uid)?.GetInt(SeedKey) ?? 0) != 0) {
                    SendDestroyed(__instance);
                    break;
                }
            }
        }
    }

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.SendDestroyed))]
    private static class SendPlantBeforeRemoval {
        private static void Prefix(ZDOMan __instance, List<ZDOID> ___m_destroySendList, HashSet<ZDOID> ___m_clientChangeQueue, out List<ZDOID> __state) {
            __state = null;
            // Runs only on clients, and only when there are both destroys and pending changes.
            if (___m_destroySendList.Count == 0 || ___m_clientChangeQueue.Count == 0 || ZNet.instance.IsServer()) return;
            for (int i = ___m_destroySendList.Count - 1; i >= 0; i--) {
                ZDOID uid = ___m_destroySendList[i];
                if (!___m_clientChangeQueue.Contains(uid) || (__instance.GetZDO(uid)?.GetInt(SeedKey) ?? 0) == 0) continue;
                // A tagged plant with a pending change is force-sent now and held out of this
                // destroy batch; the finalizer re-adds it afterwards, even if the call throws.
                __instance.ForceSendZDO(uid); (__state ?? (__state = new List<ZDOID>())).Add(uid); ___m_destroySendList.RemoveAt(i);
            }
        }

        private static void Finalizer(List<ZDOID> ___m_destroySendList, List<ZDOID> __state) {
            if (__state != null) ___m_destroySendList.AddRange(__state);
        }
    }

    /// <summary>
    /// Carries the seed prefab, spawn position and cheat flag from Prefix to Postfix.
    /// </summary>
    private readonly struct Refund {
        internal readonly GameObject Seed;
        internal readonly Vector3 Position;
        internal readonly bool Cheated;
        public Refund(GameObject seed, Vector3 position, bool cheated) { Seed = seed; Position = position; Cheated = cheated; }
    }

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.HandleDestroyedZDO))]
    private static class WorldRemoval {
        private static readonly Func<ZDO, bool> IsCheated = AccessTools.MethodDelegate<Func<ZDO, bool>>(
            AccessTools.DeclaredMethod(typeof(Player).Assembly.GetType("CheatUtils", true), "IsCheated", new[] { typeof(ZDO) }));

        private static void Prefix(ZDOMan __instance, ZDOID uid, Dictionary<ZDOID, long> ___m_deadZDOs, out Refund __state) {
            __state = default;
            if (!ZNet.instance.IsServer() || PlantEverythingCompatSystem.IsActive || GroundworkPlugin.Settings.Farming.ReturnForageSeed.Value != GroundworkPlugin.Toggle.On)
                return;
            ZDO zdo = __instance.GetZDO(uid);
            int seed = zdo?.GetInt(SeedKey) ?? 0;
            // A refund needs a tag, a persistent ZDO with a creator, the planted flag, a ZDO not
            // already recorded as dead, and loaded ObjectDB and ZNetScene.
            if (seed == 0 || !zdo.Persistent || zdo.GetLong(ZDOVars.s_creator) == 0 || !zdo.GetBool(CultivationSystem.PlantedKey)
                || ___m_deadZDOs.ContainsKey(uid) || ObjectDB.instance == null || ZNetScene.instance == null) return;
            try {
                GameObject prefab = CultivationSystem.ResolveRefundSeed(zdo.GetPrefab(), seed, ObjectDB.instance, ZNetScene.instance);
                if (prefab != null)
                    __state = new Refund(prefab, zdo.GetPosition() + Vector3.up * 0.3f, !GameAccess.BypassCheatChecks && IsCheated(zdo));
            }
            catch (Exception ex) {
                GroundworkPlugin.ModLogger.LogWarning("Could not resolve forage seed for " + uid + ": " + ex.GetBaseException().Message);
            }
        }

        private static void Postfix(ZDOMan __instance, ZDOID uid, Refund __state) {
            // Refunds only when the original call actually removed the ZDO.
            if (__state.Seed == null || __instance.GetZDO(uid) != null) return;
            try {
                ItemDrop drop = UnityEngine.Object.Instantiate(__state.Seed, __state.Position, Quaternion.identity)
                    .GetComponent<ItemDrop>();
                // The spawned drop is always reduced to a stack of one.
                OnCreateNew(drop, __state.Cheated); drop.SetStack(1);
            }
            catch (Exception ex) {
                GroundworkPlugin.ModLogger.LogWarning("Could not return forage seed for " + uid + ": " + ex.GetBaseException().Message);
            }
        }
    }
}
}
