/*
 * Routes item stacks to chests by what the chests are labelled for. A label is either a
 * food-barrel kind or the words in a nearby sign's text plus the chest's own name. Group sorts a
 * stack into a coarse kind, and per-group word lists from localization let a label word such as a
 * group name claim every stack of that kind. LabelOf caches each chest's parsed words for five
 * seconds. HomeFor, NamedHome, Related and Holding each pick one destination from a caller's
 * candidate list, always checking Fits, and Tidy uses HomeFor to move stacks that a chest's label
 * does not want. All state lives in static caches shared across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static class StorageRoutes
    {
        /// <summary>
        /// The language Words was last built for; LoadWords rebuilds the word lists when the
        /// current language differs.
        /// </summary>
        private static string _wordsLanguage;

        /// <summary>
        /// Each group name here is also the suffix of its localization key "stor_words_" + group,
        /// read by LoadWords.
        /// </summary>
        private static readonly string[] Groups =
        {
            "ammo", "weapons", "armour", "tools", "trophies",
            "meads", "seeds", "meat", "food",
            "ore", "metal", "wood", "stone", "hides", "valuables",
            "materials", "misc"
        };

        /// <summary>
        /// Exact shared names checked in Group before the ore and substring rules, so a listed name
        /// is never treated as ore or wood by its spelling.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> Metals = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal)
        {
            "$item_copper", "$item_tin", "$item_bronze", "$item_iron", "$item_silver",
            "$item_blackmetal", "$item_flametal", "$item_flametalnew"
        };

        private static readonly System.Collections.Generic.HashSet<string> Stones = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal)
        {
            "$item_stone", "$item_flint", "$item_obsidian", "$item_blackmarble", "$item_grausten", "$item_crystal"
        };

        private static readonly System.Collections.Generic.HashSet<string> Valuables = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal)
        {
            "$item_coins", "$item_ruby", "$item_amber", "$item_amberpearl", "$item_silvernecklace"
        };

        /// <summary>
        /// False while the config entry is missing, so early calls see the house features as off.
        /// </summary>
        internal static bool HouseOn => Plugin.HouseChests != null && Plugin.HouseChests.Value;
        /// <summary>
        /// Also false whenever StepAside.AsideMod returns something for "smart_containers".
        /// </summary>
        internal static bool NeighboursOn => Plugin.ChestsPassToNeighbours != null
            && Plugin.ChestsPassToNeighbours.Value
            && StepAside.AsideMod("smart_containers") == null;

        /// <summary>The kind of thing this stack is, for labels and for grouping.</summary>
        internal static string Group(ItemDrop.ItemData item)
        {
            // A null item or missing shared data gives null, which Related treats as "no group".
            ItemDrop.ItemData.SharedData shared = item?.m_shared;
            if (shared == null) return null;
            string name = shared.m_name ?? "";
            // The item type decides first, so equipment, tools and trophies never reach the name
            // checks below.
            switch (shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return "ammo";
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: return "weapons";
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Trinket:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Utility: return "armour";
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Torch: return "tools";
                case ItemDrop.ItemData.ItemType.Trophy: return "trophies";
            }
            // The food checks run before the Consumable test, so a consumable seed, meat or
            // produce item gets that group rather than "meads".
            if (FoodBarrels.IsSeed(item)) return "seeds";
            if (FoodBarrels.IsMeat(item)) return "meat";
            if (FoodBarrels.IsProduce(item)) return "food";
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) return "meads";
            if (Valuables.Contains(name)) return "valuables";
            if (Metals.Contains(name)) return "metal";
            if (Stones.Contains(name)) return "stone";
            // A name ending in "ore" counts as ore unless it ends in "core"; "scrap" anywhere in
            // the name also counts.
            if ((name.EndsWith("ore", StringComparison.Ordinal) && !name.EndsWith("core", StringComparison.Ordinal))
                || name.Contains("scrap")) return "ore";
            // These are ordinal substring tests on the untranslated token, and the first match
            // wins, so a name containing both "wood" and "hide" lands in "wood".
            if (name.Contains("wood") || name.Contains("log") || name.Contains("bark")) return "wood";
            if (name.Contains("hide") || name.Contains("pelt") || name.Contains("leather")) return "hides";
            // Only Material-typed items that matched nothing above land in "materials"; everything
            // else is "misc".
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Material) return "materials";
            return "misc";
        }

        /// <summary>
        /// A label word fits its own group. A "food" word also takes meat and seeds, and a
        /// "materials" word takes any Material-typed item. For example, a Material item grouped as
        /// "ore" still fits a "materials" label.
        /// </summary>
        private static bool GroupFits(string wanted, string group, ItemDrop.ItemData item)
        {
            if (wanted == group) return true;
            if (wanted == "food") return group == "meat" || group == "seeds";
            return wanted == "materials" && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material;
        }

        /// <summary>
        /// Merges the current-language and English word lists for each group, so a sign written in
        /// either language matches.
        /// </summary>
        private static void LoadWords()
        {
            string language = Loc.Current();
            // Skips the rebuild while the language is unchanged and the lists are already filled.
            if (_wordsLanguage == language && Words.Count > 0) return;
            _wordsLanguage = language;
            Words.Clear();
            foreach (string group in Groups)
            {
                HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
                foreach (string source in new string[] { Loc.T("stor_words_" + group), Loc.En("stor_words_" + group) })
                {
                    foreach (string item in (source ?? "").Split(','))
                    {
                        string word = item.Trim().ToLowerInvariant();
                        // Text that begins with the key prefix itself is not taken as a label
                        // word.
                        if (word.Length > 0 && !word.StartsWith("stor_words_", StringComparison.Ordinal)) set.Add(word);
                    }
                }
                Words[group] = set;
            }
        }

        /// <summary>
        /// Replaces &lt;...&gt; markup with spaces, splits on the separator characters, then trims,
        /// lowercases and removes duplicates. For example, "&lt;b&gt;Ore&lt;/b&gt;, Metal/iron"
        /// becomes ["ore", "metal", "iron"]. Spaces do not split, so "iron bars" stays one part.
        /// </summary>
        private static string[] Parts(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return new string[0];
            return Tags.Replace(text, " ").Split(Separators)
                .Select(p => p.Trim().ToLowerInvariant())
                .Where(p => p.Length > 0)
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// The mask is computed once, on first use; -1 marks "not yet computed".
        /// </summary>
        private static int SignMask
        {
            get
            {
                if (_signMask == -1)
                    _signMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "Default_small");
                return _signMask;
            }
        }

        /// <summary>The nearest sign touching this chest.</summary>
        private static Sign SignOf(Container container)
        {
            // Searches a 1.6-unit sphere centred half a unit above the chest's position. It
            // compares squared distances to each sign's transform, and on a tie the first sign
            // found wins.
            Vector3 at = container.transform.position + Vector3.up * 0.5f;
            Sign best = null;
            float bestDistance = float.MaxValue;
            foreach (Collider collider in Physics.OverlapSphere(at, 1.6f, SignMask, QueryTriggerInteraction.Ignore))
            {
                Sign sign = collider != null ? collider.GetComponentInParent<Sign>() : null;
                if (sign == null) continue;
                float distance = (sign.transform.position - at).sqrMagnitude;
                if (distance < bestDistance) { bestDistance = distance; best = sign; }
            }
            return best;
        }

        /// <summary>
        /// Returns the chest's label words from sign text and chest name. A comma joins the two
        /// sources, so both split into separate parts.
        /// </summary>
        internal static string[] LabelOf(Container container)
        {
            if (container == null) return new string[0];
            int id = container.GetInstanceID();
            // The cache is keyed by Unity instance id, and a cached result is reused until its
            // expiry time passes.
            if (Labels.TryGetValue(id, out Label cached) && cached.Until > Time.time) return cached.Parts;
            string[] result = new string[0];
            try
            {
                Sign sign = SignOf(container);
                string seat = ChestNames.NameOf(container);
                result = Parts((sign != null ? sign.GetText() : "") + "," + seat);
            }
            catch (Exception) { result = new string[0]; }
            Labels[id] = new Label { Until = Time.time + 5f, Parts = result };
            // Past 512 entries only expired labels are removed, so entries that are still fresh
            // stay.
            if (Labels.Count > 512)
            {
                foreach (int stale in Labels.Where(kv => kv.Value.Until < Time.time).Select(kv => kv.Key).ToList())
                    Labels.Remove(stale);
            }
            return result;
        }

        /// <summary>Does this chest carry either kind of label?</summary>
        internal static bool Labelled(Container container)
        {
            // A food barrel counts as labelled even when HouseOn is off.
            if (FoodBarrels.KindOf(container) != FoodBarrels.Kind.None) return true;
            return HouseOn && LabelOf(container).Length > 0;
        }

        internal static bool LabelWants(Container container, ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            FoodBarrels.Kind kind = FoodBarrels.KindOf(container);
            // For a barrel, the barrel kind alone decides, and any sign or name is ignored.
            if (kind != FoodBarrels.Kind.None) return FoodBarrels.Accepts(kind, item);
            if (!HouseOn) return false;
            return PartsWant(LabelOf(container), item);
        }

        /// <summary>
        /// Does this chest's name speak for this kind of stack?  Same words as a
        /// sign.
        /// </summary>
        internal static bool NamedFor(Container container, string shared)
        {
            // With HouseOn the sign words count too; otherwise only the chest's name is parsed.
            if (container == null || string.IsNullOrEmpty(shared)) return false;
            string[] parts = HouseOn ? LabelOf(container) : Parts(ChestNames.NameOf(container));
            if (parts.Length == 0) return false;
            // When the shared name resolves to a known item, the full group-and-name rules of
            // PartsWant apply. Otherwise a part must equal the localized name, or be at least
            // three characters and occur inside it.
            ItemDrop.ItemData item = ItemFor(shared);
            if (item != null) return PartsWant(parts, item);
            string name = (Localization.instance != null ? Localization.instance.Localize(shared) : shared).ToLowerInvariant();
            foreach (string part in parts)
                if (part == name || (part.Length >= 3 && name.Contains(part))) return true;
            return false;
        }

        /// <summary>
        /// Finds the first ObjectDB prefab whose shared name matches, using a linear scan. A null
        /// result is also cached, but only while ObjectDB exists, and the whole cache is cleared
        /// once it exceeds 1024 entries.
        /// </summary>
        private static ItemDrop.ItemData ItemFor(string shared)
        {
            if (ByShared.TryGetValue(shared, out ItemDrop.ItemData cached)) return cached;
            ItemDrop.ItemData found = null;
            if (ObjectDB.instance != null)
            {
                foreach (GameObject prefab in ObjectDB.instance.m_items)
                {
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop?.m_itemData?.m_shared != null && drop.m_itemData.m_shared.m_name == shared)
                    {
                        found = drop.m_itemData;
                        break;
                    }
                }
                if (ByShared.Count > 1024) ByShared.Clear();
                ByShared[shared] = found;
            }
            return found;
        }

        /// <summary>
        /// A label part wants the item if it is a word of a group that GroupFits accepts, or if it
        /// matches the item's lowercased localized name.
        /// </summary>
        private static bool PartsWant(string[] parts, ItemDrop.ItemData item)
        {
            if (parts.Length == 0 || item?.m_shared == null) return false;
            LoadWords();
            string group = Group(item);
            string name = (Localization.instance != null
                ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name).ToLowerInvariant();
            // Partial-name matches apply only to stackable items. A part equal to a stackable
            // item's whole name matches, but a part that is only a substring of an unstackable
            // weapon's name does not.
            bool stacks = item.m_shared.m_maxStackSize > 1;
            foreach (string part in parts)
            {
                foreach (KeyValuePair<string, HashSet<string>> words in Words)
                    if (words.Value.Contains(part) && GroupFits(words.Key, group, item)) return true;
                if (part == name || (stacks && part.Length >= 3 && name.Contains(part))) return true;
            }
            return false;
        }

        /// <summary>
        /// Barrel refusal and drawer acceptance are checked before space, and the chest must have
        /// room for at least one item.
        /// </summary>
        internal static bool Fits(Container container, ItemDrop.ItemData item)
        {
            Inventory inventory = container?.GetInventory();
            if (inventory == null || item?.m_shared == null) return false;
            if (FoodBarrels.Refuses(inventory, item)) return false;
            if (ItemDrawers.IsDrawer(container) && !ItemDrawers.Accepts(container, item)) return false;
            return InventoryTools.Room(inventory, item) > 0;
        }

        /// <summary>
        /// A stack's own barrel first, then the ordinary labelled chests, then any
        /// other barrel that takes it; nothing at all rather than the wrong chest.
        /// </summary>
        internal static Container HomeFor(ItemDrop.ItemData item, List<Container> chests, Container except = null)
        {
            // A barrel of exactly the BestFor kind returns at once, even if a labelled chest came
            // earlier in the list. Only the first other accepting barrel and the first wanting
            // labelled chest are remembered.
            if (item?.m_shared == null) return null;
            FoodBarrels.Kind wanted = FoodBarrels.BestFor(item);
            Container keepsField = null, labelled = null;
            foreach (Container container in chests)
            {
                if (container == null || container == except) continue;
                FoodBarrels.Kind kind = FoodBarrels.KindOf(container);
                if (kind != FoodBarrels.Kind.None)
                {
                    if (!FoodBarrels.Accepts(kind, item) || !Fits(container, item)) continue;
                    if (kind == wanted) return container;
                    if (keepsField == null) keepsField = container;
                }
                else if (labelled == null && HouseOn && LabelWants(container, item) && Fits(container, item))
                    labelled = container;
            }
            // A labelled chest is preferred over a barrel of the wrong kind, and null is returned
            // when neither exists.
            return labelled ?? keepsField;
        }

        internal static Container NamedHome(ItemDrop.ItemData item, List<Container> chests)
        {
            // Acts only when HouseOn is off; with it on, chest names already reach HomeFor through
            // LabelOf. Returns the first non-barrel chest in list order that has a name, is named
            // for the item and has room.
            if (HouseOn || item?.m_shared == null || chests == null) return null;
            foreach (Container container in chests)
                if (container != null && FoodBarrels.KindOf(container) == FoodBarrels.Kind.None
                    && ChestNames.NameOf(container) != null
                    && NamedFor(container, item.m_shared.m_name) && Fits(container, item)) return container;
            return null;
        }

        /// <summary>
        /// A nearby chest that already keeps things of this kind, for stacks that
        /// could actually join one.
        /// </summary>
        internal static Container Related(ItemDrop.ItemData item, List<Container> chests, Container except)
        {
            // Single-item stacks can never join another stack, so they get no related chest.
            if (item?.m_shared == null || item.m_shared.m_maxStackSize <= 1) return null;
            string group = Group(item);
            // "misc" and "materials" are too broad to group by, so they are refused here.
            if (group == null || group == "misc" || group == "materials") return null;
            foreach (Container container in chests)
            {
                if (container == null || container == except || !Fits(container, item)) continue;
                // A labelled chest is skipped unless its label wants the item, so a stack is not
                // sent against a label.
                if (Labelled(container) && !LabelWants(container, item)) continue;
                // The first fitting chest that holds any stack of the same group is returned.
                foreach (ItemDrop.ItemData kept in container.GetInventory().GetAllItems())
                    if (kept?.m_shared != null && Group(kept) == group) return container;
            }
            return null;
        }

        /// <summary>
        /// A nearby chest that keeps this exact thing already, named or not.
        /// </summary>
        internal static Container Holding(ItemDrop.ItemData item, List<Container> chests, Container except)
        {
            // Matches by exact shared name through ContainsItemByName, and the chest must still
            // have room.
            if (item?.m_shared == null) return null;
            foreach (Container container in chests)
            {
                if (container == null || container == except) continue;
                Inventory inventory = container.GetInventory();
                if (inventory != null && inventory.ContainsItemByName(item.m_shared.m_name) && Fits(container, item)) return container;
            }
            return null;
        }

        /// <summary>Put things back where their labels say.</summary>
        internal static int Tidy(Player player)
        {
            // Both the chests that are emptied and the destinations are the labelled chests within
            // QuickStackRange of the player.
            if (!HouseOn || player == null || Plugin.QuickStackRange == null) return 0;
            List<Container> labelled = new List<Container>(Nearby.Containers(player.transform.position, Plugin.QuickStackRange.Value)).Where(Labelled).ToList();
            int moved = 0;
            foreach (Container from in labelled)
            {
                Inventory inventory = from.GetInventory();
                if (inventory == null) continue;
                // Chests whose items are all wanted are skipped before ownership is claimed.
                if (!inventory.GetAllItems().Any(i => i?.m_shared != null && !LabelWants(from, i))) continue;
                InventoryTools.ClaimOwnership(from);
                // Iterates a snapshot, because Put changes the inventory during the loop.
                foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
                {
                    if (item?.m_shared == null || LabelWants(from, item)) continue;
                    // The source chest is excluded, so a stack is never "moved" back into the
                    // chest it came from.
                    Container to = HomeFor(item, labelled, from);
                    if (to == null) continue;
                    InventoryTools.ClaimOwnership(to);
                    // Counts stacks that moved at least one item, not the number of items moved.
                    if (InventoryTools.Put(to.GetInventory(), inventory, item) > 0) moved++;
                }
            }
            return moved;
        }

        // ---- one chest, one label ----

        private sealed class Label { public float Until; public string[] Parts; }
        /// <summary>
        /// Parsed label words per chest instance id, each valid until its Until time.
        /// </summary>
        private static readonly Dictionary<int, Label> Labels = new Dictionary<int, Label>();
        /// <summary>
        /// Maps each group to its lowercase label words, filled by LoadWords.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> Words = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        private static int _signMask = -1;
        private static readonly System.Text.RegularExpressions.Regex Tags = new System.Text.RegularExpressions.Regex("<[^>]*>", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// Space is deliberately absent from this list, so multi-word names stay together as one
        /// part.
        /// </summary>
        private static readonly char[] Separators = { ',', ';', '/', '\n', '\r', '|', '+', '&', '\\' };
        /// <summary>
        /// Maps a shared name to its prefab item data, or to null when no prefab matched.
        /// </summary>
        private static readonly Dictionary<string, ItemDrop.ItemData> ByShared = new Dictionary<string, ItemDrop.ItemData>(StringComparer.Ordinal);
    }
}
