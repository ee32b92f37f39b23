/*
 * Finds the player-built chests within a range of a point and counts, pulls or removes items by
 * shared name across them. Containers scans ContainerRegistry, drops unusable or off-limits boxes
 * while tallying why, sorts the rest nearest first and keeps them in one shared list that later
 * calls reuse for a short while. Every count and take method reads that list, so the chests
 * nearest the point are drained first. ForMachines narrows it further while ChestLock is on, and
 * every write first claims network ownership of the box through OwnForWrite.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MidgardPlus.Content;
using UnityEngine;

namespace MidgardPlus
{
    static class Nearby
    {
        // A scan is reused until it is this old, the range changes or the position moves
        // more than two units.
        private const float CacheSeconds = 0.5f;
        private static float _nextScan;
        private static Vector3 _lastScanAt;
        /// <summary>
        /// Starts at -1, which matches no real range, so the first call always rescans.
        /// </summary>
        private static float _lastScanRange = -1f;

        /// <summary>
        /// Skip tallies are reset only on a rescan, so they keep describing the last real scan
        /// while cached results are served.
        /// </summary>
        private static int _skipNotBuilt;
        private static int _skipPrivate;
        private static int _skipWarded;

        // Container.CheckAccess is not public; it is called through a delegate when it exists.
        private static readonly MethodInfo ContainerCheckAccess =
            AccessTools.Method(typeof(Container), "CheckAccess");

        /// <summary>
        /// The open instance method is bound with the container as the first argument; this is null
        /// when the method is missing or its signature does not fit, and then the private check is
        /// skipped.
        /// </summary>
        private static readonly Func<Container, long, bool> CheckAccessCall = BuildCheckAccess();

        private static Func<Container, long, bool> BuildCheckAccess()
        {
            if (ContainerCheckAccess == null) return null;
            try { return (Func<Container, long, bool>)Delegate.CreateDelegate(
                typeof(Func<Container, long, bool>), ContainerCheckAccess); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The same list instance is handed to every caller and its contents are replaced in place
        /// on each rescan.
        /// </summary>
        private static readonly List<Container> Cache = new List<Container>();

        // What the last scan threw out.
        internal static int SkipStamp =>
            ((_skipNotBuilt * 397 + _skipPrivate) * 397 + _skipWarded) * 397 + _skipInUse;

        /// <summary>
        /// Reports the tallies of the most recent rescan, not of the latest call.
        /// </summary>
        internal static string LastSkipSummary =>
            $"skipped {_skipNotBuilt} not player-built, {_skipPrivate} private, {_skipWarded} warded, {_skipInUse} in use";

        internal static List<Container> Containers(Vector3 position, float range)
        {
            // Example: a call 0.3 seconds after a scan, at the same range and 1.5 units away,
            // reuses the cache; at 2.5 units away or with a new range it rescans at once.
            bool refresh = Time.time >= _nextScan
                || !Mathf.Approximately(_lastScanRange, range)
                || Vector3.Distance(position, _lastScanAt) > 2f;
            if (!refresh) return Cache;

            _nextScan = Time.time + CacheSeconds;
            _lastScanAt = position;
            _lastScanRange = range;

            Cache.Clear();
            // All four tallies start from zero so they count only this scan.
            _skipInUse = _skipWarded = _skipPrivate = _skipNotBuilt = 0;
            float r2 = range * range;
            Player player = Player.m_localPlayer;
            // With no local player the ID is 0, but then the access and ward checks below are
            // skipped entirely.
            long playerID = player != null ? player.GetPlayerID() : 0L;
            foreach (Container container in ContainerRegistry.Live())
            {
                if (!container.isActiveAndEnabled) continue;
                if ((container.transform.position - position).sqrMagnitude > r2) continue;
                ZNetView view = container.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                if (container.GetInventory() == null) continue;
                // Creatures, tombstones and companion feeders are never drawn from.
                if (container.GetComponent<Character>() != null) continue;
                if (container.GetComponent<TombStone>() != null) continue;
                if (CompanionFeeder.IsFeeder(container)) continue;

                // The piece may sit on the container itself or on a parent object.
                Piece piece = container.GetComponent<Piece>() ??
                    container.GetComponentInParent<Piece>();
                if (piece == null || !piece.IsPlacedByPlayer())
                {
                    _skipNotBuilt++;
                    continue;
                }

                // Boxes in use anywhere are left out so nothing is taken from under another user.
                if (SharedChests.InUseAnywhere(container)) { _skipInUse++; continue; }

                if (player != null)
                {
                    if (CheckAccessCall != null && !CheckAccessCall(container, playerID))
                    { _skipPrivate++; continue; }

                    if (container.m_checkGuardStone &&
                        !PrivateArea.CheckAccess(container.transform.position, 0f, false, false))
                    { _skipWarded++; continue; }
                }

                Cache.Add(container);
            }
            // Nearest first, so Pull and Take empty close chests before far ones.
            Cache.Sort((a, b) =>
                (a.transform.position - position).sqrMagnitude
                    .CompareTo((b.transform.position - position).sqrMagnitude));
            return Cache;
        }

        private static int _skipInUse;

        /// <summary>
        /// Quality -1 is passed when no quality is wanted.
        /// </summary>
        internal static int Count(Vector3 position, float range, string sharedName) =>
            Count(position, range, sharedName, -1);

        internal static int Count(Vector3 position, float range, string sharedName, int quality)
        {
            return CountIn(Containers(position, range), sharedName, quality);
        }

        /// <summary>
        /// Returns the cached list itself while ChestLock is off, and a new filtered list while it
        /// is on.
        /// </summary>
        internal static List<Container> ForMachines(Vector3 position, float range)
        {
            var all = Containers(position, range);
            if (!ChestLock.On) return all;
            return all.FindAll(c => !ChestLock.Locked(c));
        }

        internal static int MachineCount(Vector3 position, float range, string sharedName) =>
            CountIn(ForMachines(position, range), sharedName, -1);

        internal static int MachineTake(Vector3 position, float range, string sharedName, int wanted)
        {
            return TakeFrom(ForMachines(position, range), sharedName, wanted);
        }

        /// <summary>
        /// Sums CountItems over every listed chest, skipping any whose inventory is null.
        /// </summary>
        private static int CountIn(List<Container> chests, string sharedName, int quality)
        {
            int total = 0;
            foreach (Container c in chests)
            {
                Inventory inv = c.GetInventory();
                if (inv == null) continue;
                total += inv.CountItems(sharedName, quality, true);
            }
            return total;
        }

        // Writing into a box claims its ownership first, so the change is saved by this client.
        internal static bool OwnForWrite(Container container)
        {
            if (container.IsOwner()) return true;
            ZNetView z = container.GetComponent<ZNetView>();
            // Without a valid network view there is nothing to claim, so the box is refused.
            if (z == null || !z.IsValid()) return false;
            z.ClaimOwnership();
            // Reads ownership back after the claim, so the caller only writes when this client
            // really owns the box.
            return container.IsOwner();
        }

        // Returns how much actually moved, which is not necessarily what was asked for.
        internal static int Pull(Vector3 position, float range, string sharedName, int wanted, Inventory into)
        {
            // A null target or a non-positive amount moves nothing.
            if (into == null || wanted <= 0) return 0;
            int moved = 0;
            var chests = Nearby.Containers(position, range);
            foreach (Container c in chests)
            {
                if (moved >= wanted) break;
                Inventory inv = c.GetInventory();
                if (inv == null || !OwnForWrite(c)) continue;
                // Iterates a copy because RemoveItem changes the inventory's own list.
                foreach (var item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                {
                    if (moved >= wanted) break;
                    if (item?.m_shared == null || item.m_shared.m_name != sharedName) continue;
                    // Example: wanted 30 with stacks of 20 and 20 takes 20, then min(10, 20) = 10,
                    // ending at 30.
                    int take = Mathf.Min(wanted - moved, item.m_stack);
                    if (take <= 0) continue;
                    var copy = item.Clone();
                    copy.m_stack = take;
                    // The source is reduced only after the copy is accepted; a refused add stops
                    // this chest and moves on to the next.
                    if (!into.AddItem(copy)) break;
                    inv.RemoveItem(item, take);
                    moved += take;
                }
            }
            return moved;
        }

        // Pulls only the shortfall between what the player carries and what is needed.
        internal static void TopUp(Player player, string sharedName, int need, float range)
        {
            // Example: carrying 3 with a need of 10 pulls 7 from chests around the player's
            // position; carrying 10 or more pulls nothing.
            Inventory inv = player.GetInventory();
            if (inv == null) return;
            int have = inv.CountItems(sharedName, -1, true);
            if (have >= need) return;
            Nearby.Pull(player.transform.position, range, sharedName, need - have, inv);
        }

        internal static int Take(Vector3 position, float range, string sharedName, int wanted)
        {
            return TakeFrom(Containers(position, range), sharedName, wanted);
        }

        /// <summary>
        /// Like Pull but with no destination, so removed items are gone; the return is what was
        /// actually removed, which can fall short of wanted.
        /// </summary>
        private static int TakeFrom(List<Container> chests, string sharedName, int wanted)
        {
            if (wanted <= 0) return 0;
            int taken = 0;
            foreach (Container c in chests)
            {
                if (taken >= wanted) break;
                Inventory inv = c.GetInventory();
                if (inv == null || !OwnForWrite(c)) continue;
                // Snapshot first: RemoveItem mutates the collection.
                foreach (var item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                {
                    if (taken >= wanted) break;
                    if (item?.m_shared == null || item.m_shared.m_name != sharedName) continue;
                    int n = Mathf.Min(wanted - taken, item.m_stack);
                    if (n <= 0) continue;
                    inv.RemoveItem(item, n);
                    taken += n;
                }
            }
            return taken;
        }
    }
}
