/*
 * Moves dropped items lying on the ground into nearby chests. Tick runs at most every two seconds,
 * copies the game's list of dropped items and, for each drop this client owns that is old enough,
 * asks ChestFor for the nearest fitting chest and hands it to Put, which adds a copy of the stack
 * to the chest and destroys the drop. A drop that finds no chest goes into Waiting with a growing
 * delay, and Forget clears entries whose drop is gone. HolderOf caches, per collider, which chest
 * it belongs to and whether that chest qualifies. StoreNow runs the same search once for a given
 * spot.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static class GroundStore
    {
        /// <summary>
        /// Read through reflection on every Tick; if the field isn't found or holds no list, that
        /// pass does nothing.
        /// </summary>
        internal static readonly FieldInfo Instances = HarmonyLib.AccessTools.Field(typeof(ItemDrop), "s_instances");
        /// <summary>
        /// When this delegate couldn't be bound it stays null, and Tick then skips every drop
        /// because no age can be read.
        /// </summary>
        private static readonly Func<ItemDrop, double> SinceSpawned = SafeAccess.Call<Func<ItemDrop, double>>(typeof(ItemDrop), "GetTimeSinceSpawned");

        /// <summary>
        /// Time.time before which Tick returns at once; it starts at 0, so the first call does
        /// work.
        /// </summary>
        private static float _next;

        /// <summary>
        /// OverlapSphereNonAlloc writes at most 64 colliders here, so any further colliders in
        /// range are not seen by that search.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[64];
        /// <summary>
        /// -1 means the "piece" layer mask has not been looked up yet; ChestFor fills it on first
        /// use.
        /// </summary>
        private static int _pieceMask = -1;
        private static readonly List<ItemDrop> Scratch = new List<ItemDrop>();
        private static readonly Dictionary<ItemDrop, Wait> Waiting = new Dictionary<ItemDrop, Wait>();
        private static readonly List<ItemDrop> Gone = new List<ItemDrop>();
        /// <summary>
        /// At is the Time.time when the drop may be tried again; Gap is the wait that was used, so
        /// the next failure can double it.
        /// </summary>
        private struct Wait { internal float At; internal float Gap; }

        /// <summary>
        /// Only drops that pass the ownership and age checks and reach a chest search count here,
        /// which limits the physics queries per tick; stored items have their own cap of 40.
        /// </summary>
        private const int MostLooksPerTick = 80;

        private const float LongestWait = 20f;
        /// <summary>
        /// A destroyed Unity object compares equal to null, so this finds entries whose drop has
        /// gone; they are removed after the loop because a Dictionary can't change while it is
        /// being enumerated.
        /// </summary>
        private static void Forget()
        {
            if (Waiting.Count == 0) { return; }
            Gone.Clear();
            foreach (KeyValuePair<ItemDrop, Wait> item in Waiting)
            {
                if (item.Key == null) { Gone.Add(item.Key); }
            }
            foreach (ItemDrop drop in Gone) { Waiting.Remove(drop); }
            Gone.Clear();
        }

        private struct Holder
        {
            internal Container Chest;
            internal bool Fits;
        }

        /// <summary>
        /// Keyed by collider, so several colliders of one chest each get an entry; at MostHolders
        /// entries the whole cache is wiped instead of pruned.
        /// </summary>
        private static readonly Dictionary<Collider, Holder> Holders = new Dictionary<Collider, Holder>();

        private const int MostHolders = 4096;
        /// <summary>
        /// Qualifying here means the chest is not on a wagon, sits under a Piece and not under a
        /// Ship.
        /// </summary>
        private static Holder HolderOf(Collider hit)
        {
            Holder known;
            if (Holders.TryGetValue(hit, out known))
            {
                // A cached entry is reused if its chest still exists or it was found not to
                // qualify; a cached chest that has since been destroyed is looked up again.
                if (known.Chest != null || !known.Fits) { return known; }
            }
            Container chest = hit.GetComponentInParent<Container>();
            Holder made = new Holder
            {
                Chest = chest,
                Fits = chest != null && chest.m_wagon == null && chest.GetComponentInParent<Piece>() != null && chest.GetComponentInParent<Ship>() == null,
            };
            if (Holders.Count >= MostHolders) { Holders.Clear(); }
            Holders[hit] = made;
            return made;
        }
        internal static void Tick()
        {
            // Does nothing while the feature is off, before its setting exists, or when no scene
            // is loaded.
            if (Plugin.GroundCollectEnabled == null || !Plugin.GroundCollectEnabled.Value || ZNetScene.instance == null) { return; }
            if (Time.time < _next) { return; }
            // Sets the next run two seconds ahead before any early return below, so an empty list
            // doesn't cause a retry every frame.
            _next = Time.time + 2f;
            List<ItemDrop> instances = Instances?.GetValue(null) as List<ItemDrop>;
            if (instances == null || instances.Count == 0) { return; }

            // Range is kept between 1 and 20 and the minimum age between 2 and 900 seconds,
            // whatever the config holds.
            float range = Mathf.Clamp(Plugin.GroundCollectRange.Value, 1f, 20f);
            double minimum = Mathf.Clamp(Plugin.GroundCollectDelay.Value, 2f, 900f);
            bool keptOnly = Plugin.GroundCollectOnlyHeld.Value;
            int done = 0;
            int looked = 0;
            float now = Time.time;
            Forget();
            Scratch.Clear();
            // The loop walks a copy, so changes to the game's list while drops are stored don't
            // disturb the enumeration.
            Scratch.AddRange(instances);
            foreach (ItemDrop drop in Scratch)
            {
                if (done >= 40) { break; }
                if (looked >= MostLooksPerTick) { break; }
                // An exception from one drop is logged at debug level and the loop goes on to the
                // next drop.
                try
                {
                    if (drop == null) { continue; }
                    Wait remembered;
                    // A waiting entry is honoured only while its due time is ahead and no more
                    // than LongestWait away; otherwise the drop is tried again.
                    if (Waiting.TryGetValue(drop, out remembered) && now < remembered.At && remembered.At - now <= LongestWait) { continue; }
                    if (!Ours(drop)) { continue; }
                    if (SinceSpawned == null || SinceSpawned(drop) < minimum) { continue; }

                    looked++;
                    Container chest = ChestFor(drop, drop.transform.position, range, keptOnly);
                    if (chest != null && Put(drop, chest))
                    {
                        done++;
                        Waiting.Remove(drop);
                    }
                    else
                    {
                        // When no entry was found, remembered is the default with Gap 0, so the
                        // first wait is 2 seconds; repeated failures give 4, 8, 16 and then 20
                        // seconds at most.
                        float wait = Mathf.Min(LongestWait, remembered.Gap > 0f ? remembered.Gap * 2f : 2f);
                        Waiting[drop] = new Wait { At = now + wait, Gap = wait };
                    }
                }
                catch (Exception ex) { Plugin.Log.LogDebug("Could not put a dropped item in a chest: " + ex.Message); }
            }
            Scratch.Clear();
        }

        /// <summary>
        /// Prefers a chest that already holds this item and falls back to any fitting chest; range
        /// and centre are used as given, without Tick's clamping.
        /// </summary>
        internal static bool StoreNow(ItemDrop drop, Vector3 around, float range)
        {
            if (!Ours(drop)) { return false; }
            Container chest = ChestFor(drop, around, range, true) ?? ChestFor(drop, around, range, false);
            return chest != null && Put(drop, chest);
        }
        private static bool Ours(ItemDrop drop)
        {
            // The owner check means only the client that owns a drop's network object moves it.
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null || ZNetScene.instance == null) { return false; }
            ZNetView view = drop.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.IsOwner() && !drop.IsPiece() && drop.CanPickup(false);
        }
        private static bool Put(ItemDrop drop, Container chest)
        {
            Inventory inventory = chest.GetInventory();
            // Only the whole stack moves: if the chest lacks room for all of it, nothing is added
            // and the drop stays.
            if (inventory == null || InventoryTools.Room(inventory, drop.m_itemData) < drop.m_itemData.m_stack) { return false; }
            if (!inventory.AddItem(drop.m_itemData.Clone())) { return false; }
            // The drop is destroyed only after AddItem succeeded, so a failed add leaves the item
            // on the ground.
            ZNetScene.instance.Destroy(drop.gameObject);
            return true;
        }
        internal static Container ChestFor(ItemDrop drop, Vector3 around, float range, bool onlyHeld)
        {
            if (_pieceMask < 0) { _pieceMask = LayerMask.GetMask("piece"); }
            int count = Physics.OverlapSphereNonAlloc(around, range, Hits, _pieceMask);
            Container best = null;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                if (Hits[i] == null) { continue; }
                Holder where = HolderOf(Hits[i]);
                Container chest = where.Chest;
                if (chest == null || !where.Fits) { continue; }
                // Private chests, chests owned by another client and chests in use are passed
                // over.
                if (chest.m_privacy == Container.PrivacySetting.Private) { continue; }
                if (!chest.IsOwner() || chest.IsInUse()) { continue; }
                if (ItemDrawers.Refuses(chest, drop.m_itemData)) { continue; }
                Inventory inventory = chest.GetInventory();
                if (inventory == null) { continue; }
                // With onlyHeld, a chest is used only if it already holds an item with the same
                // shared name.
                if (onlyHeld && !inventory.ContainsItemByName(drop.m_itemData.m_shared.m_name)) { continue; }
                if (InventoryTools.Room(inventory, drop.m_itemData) < drop.m_itemData.m_stack) { continue; }
                // Squared distance is enough for comparison; the nearest qualifying chest to the
                // search centre wins.
                float distance = (chest.transform.position - around).sqrMagnitude;
                if (distance < bestDistance) { best = chest; bestDistance = distance; }
            }
            return best;
        }
    }
}
