/*
 * Handles a gatherer's items: picking up nearby drops, choosing what to fetch, and stocking its
 * bag into chests. Chests lazily filters the container registry down to active, idle chests in
 * range that are not set aside and that the owner may use. The finder and stocking methods share
 * that filter. StockWhere is the one place items actually move, and StockInto, StockMatching and
 * TryStock all go through it. WantedNames fills a name set that FindFetchTarget then uses to rank
 * drops the chests already hold ahead of nearer ones.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// A gatherer's handling of things: picking up what lies near, finding what to fetch (what the
    /// chests about already hold first), and stocking its bag into chests its owner may use - any
    /// chest with room, or with "Gatherers stack onto matching chests" one that holds the same.
    /// Tools, weapons, armour, food and what it wears stay in the bag.
    /// </summary>
    internal static partial class CompanionWork
    {
        /// <summary>
        /// A missing setting reads as false through StackOntoMatching.
        /// </summary>
        internal static Synced<bool> StackSetting;

        public static bool StackOntoMatching
        {
            get { return StackSetting != null && StackSetting.Value; }
        }

        private static bool Stockable(ItemDrop.ItemData item)
        {
            // Items that are equipped or equipable, food, and ammo never leave the bag through
            // stocking.
            return item?.m_shared != null && !item.m_equipped && !item.IsEquipable() && !CompanionFeeder.IsFood(item)
                && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo;
        }

        /// <summary>A chest, not a creature's bag or a feeder.</summary>
        private static bool IsChest(Container container)
        {
            // Containers under a Character, such as the companion's own bag or another creature's,
            // are excluded, as are feeders and inactive containers.
            return container != null && container.isActiveAndEnabled && container.GetComponentInParent<Character>() == null
                && !CompanionFeeder.IsFeeder(container);
        }

        private static IEnumerable<Container> Chests(Vector3 at, float range, long ownerId, Dictionary<int, float> skip)
        {
            foreach (Container chest in ContainerRegistry.Live())
            {
                // Chests that are in use are skipped, so items are not moved while a chest is
                // open.
                if (!IsChest(chest) || chest.IsInUse() || Vector3.Distance(chest.transform.position, at) > range)
                {
                    continue;
                }
                // A set-aside chest is skipped only while its deadline lies in the future; later
                // it is offered again.
                if (skip != null && skip.TryGetValue(chest.GetInstanceID(), out float until) && until > Time.time)
                {
                    continue;
                }
                if (CompanionSense.OwnerCanUse(chest, ownerId))
                {
                    yield return chest;
                }
            }
        }

        public static bool HasStockable(Container bag)
        {
            if (bag == null || bag.GetInventory() == null)
            {
                return false;
            }
            foreach (ItemDrop.ItemData item in bag.GetInventory().GetAllItems())
            {
                if (Stockable(item))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Moves the stacks the rule takes into the chest; the number of stacks moved.</summary>
        public static int StockWhere(Container bag, Container chest, long ownerId, Func<ItemDrop.ItemData, bool> which)
        {
            // Nothing moves unless the owner may use the chest and Nearby.OwnForWrite succeeds for
            // it; otherwise the result is 0.
            if (bag == null || chest == null || bag.GetInventory() == null || !CompanionSense.OwnerCanUse(chest, ownerId) || !Nearby.OwnForWrite(chest))
            {
                return 0;
            }
            Inventory from = bag.GetInventory();
            Inventory into = chest.GetInventory();
            int moved = 0;
            // ToArray snapshots the list, because RemoveItem changes the bag's inventory during
            // the loop.
            foreach (ItemDrop.ItemData item in from.GetAllItems().ToArray())
            {
                if (!Stockable(item) || (which != null && !which(item)) || !into.CanAddItem(item))
                {
                    continue;
                }
                // A clone is added to the chest, and the original leaves the bag only if that add
                // succeeded, so a failed add keeps the item in the bag.
                if (into.AddItem(item.Clone()))
                {
                    from.RemoveItem(item);
                    moved++;
                }
            }
            return moved;
        }

        public static int StockInto(Container bag, Container chest, long ownerId)
        {
            return StockWhere(bag, chest, ownerId, null);
        }

        public static int StockMatching(Container bag, Container chest, long ownerId)
        {
            Inventory held = chest != null ? chest.GetInventory() : null;
            // Only stacks whose name the chest already holds are moved.
            return held == null ? 0 : StockWhere(bag, chest, ownerId, item => held.HaveItem(item.m_shared.m_name));
        }

        public static Container FindChestWithRoom(Container bag, Vector3 position, float range, long ownerId, Dictionary<int, float> skip)
        {
            Container best = null;
            float bestDistance = float.MaxValue;
            foreach (Container chest in Chests(position, range, ownerId, skip))
            {
                float distance = Vector3.Distance(chest.transform.position, position);
                // A chest must have an empty slot. With strict <, the first of equally distant
                // chests is kept.
                if (chest.GetInventory().HaveEmptySlot() && distance < bestDistance)
                {
                    best = chest;
                    bestDistance = distance;
                }
            }
            return best;
        }

        public static Container FindMatchingChest(Container bag, Vector3 position, float range, long ownerId, Dictionary<int, float> skip)
        {
            if (bag == null || bag.GetInventory() == null)
            {
                return null;
            }
            Container best = null;
            float bestDistance = float.MaxValue;
            foreach (Container chest in Chests(position, range, ownerId, skip))
            {
                Inventory held = chest.GetInventory();
                bool matches = false;
                foreach (ItemDrop.ItemData item in bag.GetInventory().GetAllItems())
                {
                    // One stockable bag item that the chest already holds and can take is enough
                    // for the chest to qualify.
                    if (Stockable(item) && held.HaveItem(item.m_shared.m_name) && held.CanAddItem(item))
                    {
                        matches = true;
                        break;
                    }
                }
                float distance = Vector3.Distance(chest.transform.position, position);
                if (matches && distance < bestDistance)
                {
                    best = chest;
                    bestDistance = distance;
                }
            }
            return best;
        }

        /// <summary>Stocks the bag into a chest within range of where it stands (with the flag, only produce).</summary>
        public static void TryStock(Character self, Container bag, float range, long ownerId, bool produceOnly = false)
        {
            if (self == null || bag == null || range <= 0f || !HasStockable(bag))
            {
                return;
            }
            // Chests come in registry order, not by distance. Stocking stops at the first chest
            // that takes at least one stack.
            foreach (Container chest in Chests(self.transform.position, range, ownerId, null))
            {
                // With produceOnly, CompanionFarm.IsProduce filters the stacks; otherwise every
                // stockable stack may move.
                if (StockWhere(bag, chest, ownerId, produceOnly ? CompanionFarm.IsProduce : null) > 0)
                {
                    return;
                }
            }
        }

        /// <summary>Picks up what lies within reach that the bag takes (and the rule, if given).</summary>
        public static void TryGather(Character self, Container bag, float reach, Func<ItemDrop.ItemData, bool> which = null)
        {
            if (self == null || bag == null || bag.GetInventory() == null)
            {
                return;
            }
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsOfType<ItemDrop>())
            {
                if (drop == null || drop.m_itemData == null || Vector3.Distance(drop.transform.position, self.transform.position) > reach)
                {
                    continue;
                }
                if ((which != null && !which(drop.m_itemData)) || !bag.GetInventory().CanAddItem(drop.m_itemData))
                {
                    continue;
                }
                ZNetView view = drop.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    continue;
                }
                // Ownership of the drop is claimed before it is destroyed through ZNetScene.
                view.ClaimOwnership();
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                // When the drop's item has no prefab, one is found from the drop's own prefab
                // name, so the bag copy still has one.
                item.m_dropPrefab = drop.m_itemData.m_dropPrefab != null ? drop.m_itemData.m_dropPrefab : ObjectDB.instance?.GetItemPrefab(Utils.GetPrefabName(drop.gameObject));
                // The drop is destroyed only if the bag accepted the copy; otherwise it stays on
                // the ground.
                if (bag.GetInventory().AddItem(item))
                {
                    ZNetScene.instance?.Destroy(drop.gameObject);
                }
            }
        }

        /// <summary>The names of what the chests about the spot hold: what is worth fetching first.</summary>
        public static void WantedNames(Container bag, Vector3 position, float range, long ownerId, HashSet<string> wanted)
        {
            if (wanted == null)
            {
                return;
            }
            // Cleared first, so the set holds only what the chests in range hold now.
            wanted.Clear();
            foreach (Container chest in Chests(position, range, ownerId, null))
            {
                foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems())
                {
                    wanted.Add(item.m_shared.m_name);
                }
            }
        }

        /// <summary>
        /// The nearest thing lying within reach that the bag takes, away from the threat; what the
        /// chests already hold first.
        /// </summary>
        public static ItemDrop FindFetchTarget(Character self, Container bag, float reach, Dictionary<int, float> skip, HashSet<string> wanted, Character threat)
        {
            if (self == null || bag == null || bag.GetInventory() == null || reach <= 0f)
            {
                return null;
            }
            ItemDrop best = null;
            bool bestWanted = false;
            float bestDistance = float.MaxValue;
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsOfType<ItemDrop>())
            {
                if (drop == null || drop.m_itemData == null || !bag.GetInventory().CanAddItem(drop.m_itemData))
                {
                    continue;
                }
                float distance = Vector3.Distance(drop.transform.position, self.transform.position);
                if (distance > reach || (skip != null && skip.TryGetValue(drop.GetInstanceID(), out float until) && until > Time.time))
                {
                    continue;
                }
                if (threat != null && Vector3.Distance(threat.transform.position, drop.transform.position) < 8f)
                {
                    continue;
                }
                bool isWanted = wanted != null && wanted.Contains(drop.m_itemData.m_shared.m_name);
                // A wanted drop beats any unwanted one, and within the same class the nearer drop
                // wins. Example: an unwanted drop at 2 m and a wanted one at 9 m give the 9 m
                // drop.
                if ((isWanted && !bestWanted) || (isWanted == bestWanted && distance < bestDistance))
                {
                    best = drop;
                    bestWanted = isWanted;
                    bestDistance = distance;
                }
            }
            return best;
        }
    }
}
