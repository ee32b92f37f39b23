using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Leaves a named pin on your own map for every ore rock the wishbone
    /// finder knows of near you, named for the ore it gives.
    ///
    /// Nothing new is found, that is the wishbone's. A pin is on the map, where
    /// a number floating in the air is not.
    /// </summary>
    internal static class OrePins
    {
        // The reach is a slider, and the names of your ores are in a place you
        // type them, so that you can write them in any language the game has.
        internal static PlayerOption<bool> Enabled;
        internal static PlayerOption<float> Reach;
        internal static PlayerOption<string> Labels;

        private const float Every = 3f;
        // Spots this close together regard each other as the same place.
        private const float Same = 1f;
        /// <summary>
        /// Extra distance, on top of a node's radius, within which a pin still counts as over that
        /// node.
        /// </summary>
        private const float Touch = 3f;
        // The widest a rock's node is taken to be.
        private const float Widest = 40f;

        private static float _next;
        private static int _marked;
        private static FieldInfo _pinsField;
        private static bool _looked;
        private static bool _swept;
        private static string _yoursFrom;

        /// <summary>
        /// Your own ore names, read from the config as they are written there:
        /// id=Name pairs, separated by commas. Re-read only when the text
        /// changes.
        /// </summary>
        private static void ReadYours()
        {
            string raw = (Labels == null ? "" : Labels.Value ?? "").Trim();
            // Trimmed text is compared with the last text read, so unchanged settings are not
            // parsed again.
            if (raw == _yoursFrom) return;
            _yoursFrom = raw;
            Yours.Clear();

            foreach (string part in raw.Split(','))
            {
                int cut = part.IndexOf('=');
                // A part with no "=" or with "=" first has no id and is skipped; a later pair with
                // the same id replaces an earlier one, matched without regard to case.
                if (cut <= 0) continue;
                string asGame = part.Substring(0, cut).Trim();
                string yours = part.Substring(cut + 1).Trim();
                if (asGame.Length == 0 || yours.Length == 0) continue;
                Yours[asGame] = yours;
            }

            if (raw.Length != 0)
                Plugin.Log.LogInfo("Ore pins: reading your own names for " + Yours.Count + " kinds of ore from '" + raw + "'. Anything not listed keeps the game's own name.");
        }

        /// <summary>By id if you named that kind, else by what the game calls it.</summary>
        private static string Mine(string prefab, string shown)
        {
            ReadYours();
            if (Yours.Count == 0) return shown;
            string named;
            // The prefab id is tried before the shown name, so one id can rename every language at
            // once.
            if (!String.IsNullOrEmpty(prefab) && Yours.TryGetValue(prefab, out named)) return named;
            if (Yours.TryGetValue(shown, out named)) return named;
            return shown;
        }

        // Saved pins, fetched once per rescan and only for rocks near you:
        // there can be a very great many pins on a world that has been played.
        private static readonly List<Minimap.PinData> Near = new List<Minimap.PinData>();

        private static bool GatherNear(Minimap map, Vector3 here, float within)
        {
            Near.Clear();
            if (!_looked)
            {
                _looked = true;
                _pinsField = AccessTools.Field(typeof(Minimap), "m_pins");
            }
            if (_pinsField == null) return false;
            List<Minimap.PinData> all = _pinsField.GetValue(map) as List<Minimap.PinData>;
            if (all == null) return false;

            for (int i = 0; i < all.Count; i++)
            {
                Minimap.PinData pin = all[i];
                // Only saved pins count; pins that are not saved do not stop a rock being marked.
                if (pin == null || !pin.m_save) continue;
                if (Utils.DistanceXZ(pin.m_pos, here) > within) continue;
                Near.Add(pin);
            }
            return true;
        }

        /// <summary>A rock's whole node, measured once on its own colliders.</summary>
        private static Node NodeOf(Component rock, Vector3 spot)
        {
            int id = rock.gameObject.GetInstanceID();
            Node known;
            if (Nodes.TryGetValue(id, out known))
            {
                // The spot is renewed on each scan, since a rock can be reached again at a new
                // position.
                if (known.Rock == null) known.Rock = rock;
                known.Spot = spot;
                return known;
            }
            // Cache dropped whole past 4096 rocks; nodes are then measured again, and their Done
            // flags are lost.
            if (Nodes.Count > 4096) Nodes.Clear();

            Node node = new Node { Rock = rock, Spot = spot };
            bool seen = false;
            Bounds bounds = default(Bounds);
            foreach (Collider collider in rock.GetComponentsInChildren<Collider>())
            {
                if (collider == null || !collider.enabled || collider.isTrigger) continue;
                Bounds it = collider.bounds;
                // Colliders of zero size are left out so they cannot pull the bounds toward the
                // origin.
                if (it.size == Vector3.zero) continue;
                if (seen) bounds.Encapsulate(it); else { bounds = it; seen = true; }
            }
            if (seen)
            {
                Vector3 away = bounds.center - spot;
                away.y = 0f;
                // The centre offset and radius are each capped at Widest (40), so one stray
                // collider cannot stretch a node without limit.
                node.Offset = Vector3.ClampMagnitude(away, Widest);
                node.Radius = Mathf.Min(Widest, new Vector2(bounds.extents.x, bounds.extents.z).magnitude);
            }
            Nodes[id] = node;
            return node;
        }

        /// <summary>Another rock nearby stands on this spot.</summary>
        private static bool OthersPin(Vector3 at, Node node)
        {
            for (int i = 0; i < Around.Count; i++)
            {
                Node other = Around[i];
                if (other == node) continue;
                // A rock on the same spot as this one is the same find.
                if (Utils.DistanceXZ(other.Spot, node.Spot) <= Same) continue;
                if (Utils.DistanceXZ(at, other.Spot) <= Same) return true;
            }
            return false;
        }

        /// <summary>A pin already covers this rock.</summary>
        private static bool Covered(Node node)
        {
            float within = node.Radius + Touch;
            Vector3 ours = node.Middle;
            for (int i = 0; i < Near.Count; i++)
            {
                Vector3 pin = Near[i].m_pos;

                // On the spot, by anyone: a player's own pin for this find.
                if (Utils.DistanceXZ(pin, node.Spot) <= Same) return true;

                // Over this node, and not one that stands on some other rock.
                if (Utils.DistanceXZ(pin, ours) <= within && !OthersPin(pin, node)) return true;
            }
            return false;
        }

        internal static bool On
        {
            get { return Enabled != null && Enabled.Value; }
        }

        internal static void Tick()
        {
            if (!On || Time.time < _next) return;
            _next = Time.time + Every;

            Player player = Player.m_localPlayer;
            Minimap map = Minimap.instance;
            if (player == null || map == null) return;

            ClearOldPlaceholders(map);

            // Settings are held between 5 and 200; with no option the reach is 40.
            float reach = Reach == null ? Widest : Mathf.Clamp(Reach.Value, 5f, 200f);
            Vector3 here = player.transform.position;
            List<Component> rocks = WishboneFinder.Known;
            if (rocks == null) return;

            // Further out than the reach, so a pin already there still covers
            // a rock walked into since.
            float within = reach + 80f + Touch;
            if (!GatherNear(map, here, within + Widest)) return;

            Around.Clear();
            // Walked backwards over the finder's list; Around itself is only read here.
            for (int i = rocks.Count - 1; i >= 0; i--)
            {
                Component rock = rocks[i];
                if (rock == null) continue;
                Vector3 spot = rock.transform.position;
                if (Utils.DistanceXZ(here, spot) <= within) Around.Add(NodeOf(rock, spot));
            }

            for (int i = 0; i < Around.Count; i++)
            {
                Node node = Around[i];
                if (node.Done) continue;
                // Distance is measured to the node's edge, so a large node counts once any part of
                // it is within reach.
                if (Utils.DistanceXZ(here, node.Middle) - node.Radius > reach) continue;

                if (Covered(node))
                {
                    node.Done = true;
                    continue;
                }

                string name = Named(node.Rock);
                // A rock with no readable ore name is not marked Done, so a later scan tries
                // again, for example once localisation is ready.
                if (name.Length == 0) continue; // nothing recognisable: try again
                node.Done = true;               // now marked: not looked at again

                // A saved pin on the map, which the player can come back to.
                Minimap.PinData pin = map.AddPin(node.Spot, Minimap.PinType.Icon3, name, true, false, 0L, default(Splatform.PlatformUserID));
                // The new pin joins Near, so a second rock on the same spot in this scan finds it
                // covered.
                if (pin != null && pin.m_save) Near.Add(pin);
                // The mod's own pin picture, where it has one.
                Sprite icon = Art.Sprite("MP_WishbonePin");
                if (pin != null && icon != null) pin.m_icon = icon;
                _marked++;
                if (_marked == 1 || _marked % 20 == 0)
                    Plugin.Log.LogInfo("Ore marked on your map: " + _marked + " so far. They are ordinary pins, so you can rename or clear them yourself.");
            }
            Around.Clear();
        }

        /// <summary>Ores a rock can leave, read from whichever place it keeps its drops.</summary>
        internal static DropTable Yield(Component rock)
        {
            if (rock == null) return null;

            MineRock5 damageable = rock as MineRock5;
            if (damageable != null) return damageable.m_dropItems;

            MineRock breakable = rock as MineRock;
            if (breakable != null) return breakable.m_dropItems;

            DropOnDestroyed shedsItems = rock as DropOnDestroyed;
            if (shedsItems != null) return shedsItems.m_dropWhenDestroyed;

            Destructible whole = rock as Destructible;
            if (whole != null) return Broken(whole.m_spawnWhenDestroyed);

            return null;
        }

        /// <summary>
        /// What a rock leaves when a tool breaks it, following the chain of
        /// shells it leaves behind, at most three deep.
        /// </summary>
        private static DropTable Broken(GameObject prefab)
        {
            // At most three shells are followed, so a chain that loops back ends in null instead
            // of spinning.
            for (int depth = 0; depth < 3 && prefab != null; depth++)
            {
                MineRock5 damageable = prefab.GetComponent<MineRock5>();
                if (damageable != null) return damageable.m_dropItems;

                MineRock breakable = prefab.GetComponent<MineRock>();
                if (breakable != null) return breakable.m_dropItems;

                // A shell that drops on destruction counts only when it is
                // meant to be mined.
                DropOnDestroyed destruct = prefab.GetComponent<DropOnDestroyed>();
                // A drop-on-destroyed shell settles the answer either way; it is not followed
                // further.
                if (destruct != null) return Mined(prefab.GetComponent<Destructible>()) ? destruct.m_dropWhenDestroyed : null;

                Destructible whole = prefab.GetComponent<Destructible>();
                prefab = whole != null ? whole.m_spawnWhenDestroyed : null;
            }
            return null;
        }

        /// <summary>
        /// Whether a rock is meant to be mined: a pickaxe can hurt it, and an
        /// axe hardly or not at all.
        /// </summary>
        private static bool Mined(Destructible whole)
        {
            if (whole == null) return false;
            HitData.DamageModifier pickaxe = whole.m_damages.m_pickaxe;
            HitData.DamageModifier chop = whole.m_damages.m_chop;
            if (pickaxe == HitData.DamageModifier.Immune || pickaxe == HitData.DamageModifier.Ignore) return false;
            // A rock that an axe chops at normal or higher damage counts as wood, not rock to
            // mine.
            return chop == HitData.DamageModifier.Immune || chop == HitData.DamageModifier.Ignore
                || chop == HitData.DamageModifier.Resistant || chop == HitData.DamageModifier.VeryResistant;
        }

        // Drops that do not count against ore when weighing a rock's table.
        private static readonly HashSet<string> Filler = new HashSet<string> { "Stone", "Grausten" };

        // Ores whose names do not say so.
        private static readonly HashSet<string> PlainOre = new HashSet<string> { "Obsidian", "BlackMarble" };

        // A rock's broken shell never changes, so whether it gives ore is
        // cached per shell.
        private static readonly Dictionary<GameObject, bool> Fractured = new Dictionary<GameObject, bool>();

        // Per rock, by the rock's own unity id: where its whole mass centre sits and how far
        // out it goes, measured once.
        private static readonly Dictionary<int, Node> Nodes = new Dictionary<int, Node>();

        // The rocks near the player in the current scan.
        private static readonly List<Node> Around = new List<Node>();

        // What you call each ore, by the id the game knows it by.
        private static readonly Dictionary<string, string> Yours = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // A rock, and where its whole mass sits rather than where its node stands.
        private sealed class Node
        {
            internal Component Rock;
            internal Vector3 Spot;
            internal Vector3 Offset;
            internal float Radius;
            internal bool Done;
            internal Vector3 Middle { get { return Spot + Offset; } }
        }

        /// <summary>Filled once per item, so whether it is ore is not worked out again every scan.</summary>
        private static readonly Dictionary<GameObject, bool> OreItems = new Dictionary<GameObject, bool>();

        /// <summary>
        /// Settled once per item: by its name, or else as a material that cannot
        /// be taken through a portal.
        /// </summary>
        private static bool IsOre(GameObject item)
        {
            if (item == null) return false;
            bool known;
            if (OreItems.TryGetValue(item, out known)) return known;
            string name = item.name;
            // Names ending in Ore, OreNew or Scrap, or on the PlainOre list, are ore; anything
            // else is ore only as a material that cannot go through a portal.
            bool ore = name.EndsWith("Ore") || name.EndsWith("OreNew") || name.EndsWith("Scrap") || PlainOre.Contains(name);
            if (!ore)
            {
                ItemDrop.ItemData.SharedData shared = item.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                ore = shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Material && !shared.m_teleportable;
            }

            // Cleared whole past 4096 items, as the other caches are.
            if (OreItems.Count > 4096) OreItems.Clear();
            OreItems[item] = ore;
            return ore;
        }

        private static bool HasOre(DropTable drops)
        {
            if (drops == null || drops.m_drops == null) return false;
            float ore = 0f, filler = 0f;
            foreach (DropTable.DropData entry in drops.m_drops)
            {
                if (entry.m_item == null)
                {
                    continue;
                }
                // A negative weight counts as zero, on both sides.
                float weight = Mathf.Max(0f, entry.m_weight);
                if (IsOre(entry.m_item)) ore += weight;
                else if (!Filler.Contains(entry.m_item.name)) filler += weight;
            }
            // Not merely "there is some ore": ore has to weigh at least as much
            // as everything else the table drops.
            return ore > 0f && ore >= filler;
        }

        internal static bool Marks(Component rock)
        {
            Destructible whole = rock as Destructible;
            if (whole != null)
            {
                GameObject cracked = whole.m_spawnWhenDestroyed;
                if (cracked == null) return false;

                bool answer;
                if (Fractured.TryGetValue(cracked, out answer)) return answer;

                // The verdict is cached per broken prefab, so many standing rocks of one kind are
                // worked out once.
                bool drops = HasOre(Broken(cracked));
                Fractured[cracked] = drops;
                return drops;
            }

            DropOnDestroyed shattered = rock as DropOnDestroyed;
            if (shattered != null)
                return HasOre(shattered.m_dropWhenDestroyed) && Mined(rock.GetComponent<Destructible>());

            return HasOre(Yield(rock));
        }

        /// <summary>What to call what it leaves behind: the likeliest ore in its table.</summary>
        private static string Named(Component rock)
        {
            DropTable drops = Yield(rock);
            if (drops == null || drops.m_drops == null || Localization.instance == null) return "";

            string name = "";
            // The likeliest of the ores, not the first one listed.
            float weight = -1f;
            foreach (DropTable.DropData entry in drops.m_drops)
            {
                if (entry.m_item == null) continue;
                // Anything that is not ore never names the pin.
                if (!IsOre(entry.m_item)) continue;

                // "More than anything above it" keeps the first of two equals.
                if (entry.m_weight <= weight) continue;

                // Read from the item that leaves the rock, so a biome's own rock
                // produces the right name without a list kept by hand.
                ItemDrop.ItemData.SharedData shared = entry.m_item.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                if (shared == null || string.IsNullOrEmpty(shared.m_name)) continue;

                string named = Localization.instance.Localize(shared.m_name);
                // Names still showing "$" or "_" are keys that were not translated, and are
                // skipped so they never become pin names.
                if (named.Length == 0 || named.StartsWith("_") || named.StartsWith("$")) continue;
                name = Mine(entry.m_item.name, named);
                weight = entry.m_weight;
            }
            return name;
        }

        /// <summary>
        /// Once per session, removes pins of this kind whose name starts with
        /// "___", which carried a rock's internal name instead of its ore. A pin
        /// the player renamed themselves is untouched.
        /// </summary>
        private static void ClearOldPlaceholders(Minimap map)
        {
            if (_swept) return;
            // Set before any check, so the sweep is tried once per session even when the field
            // cannot be reached.
            _swept = true;
            if (_pinsField == null) _pinsField = AccessTools.Field(typeof(Minimap), "m_pins");
            if (_pinsField == null) return;
            List<Minimap.PinData> all = _pinsField.GetValue(map) as List<Minimap.PinData>;
            if (all == null) return;

            List<Minimap.PinData> stale = new List<Minimap.PinData>();
            foreach (Minimap.PinData pin in all)
            {
                if (pin == null || pin.m_type != Minimap.PinType.Icon3) continue;
                if (pin.m_name == null || !pin.m_name.StartsWith("___")) continue;
                stale.Add(pin);
            }
            // Collected first and removed after, because RemovePin changes the list that is being
            // walked.
            foreach (Minimap.PinData pin in stale) map.RemovePin(pin);

            if (stale.Count != 0)
                Plugin.Log.LogInfo("Ore pins: took " + stale.Count + " old pins off your map that carried a rock's internal name instead of its ore. Real ore is marked again as you walk past it.");
        }
    }
}
