/*
 * Rewrites ObjectDB recipes from a semicolon-separated settings text. Apply runs after each
 * UpdateRegisters and on every settings change: it first puts back every recipe it has touched
 * from the copies in Own, then hands each entry to Change, which parses it and overwrites the
 * matching recipes. A recipe's own values are saved the first time it is changed, so passes never
 * build on each other. Unusable entries are logged, once per distinct text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// "Recipe changes" on the recipes of the item database, the game's and MidgardPlus's alike: again each time it
    /// registers its items and each time the settings change, from each recipe's own values, so clearing the text
    /// puts every recipe back.
    /// </summary>
    [HarmonyPatch]
    internal static partial class RecipeTuning
    {
        /// <summary>
        /// While this is null Apply returns at once, so recipes are neither restored nor changed.
        /// </summary>
        public static Synced<string> RecipeChanges;

        /// <summary>
        /// The five recipe fields Change can overwrite, as they were before the first change.
        /// </summary>
        private sealed class Kept
        {
            internal int Amount;
            internal bool Enabled;
            internal Piece.Requirement[] Resources;
            internal CraftingStation Station;
            internal int Level;
        }

        /// <summary>
        /// Keyed by the Recipe object; entries are added on first touch and never removed.
        /// </summary>
        private static readonly Dictionary<Recipe, Kept> Own = new Dictionary<Recipe, Kept>();

        /// <summary>
        /// Station words allowed after '@', matched case-insensitively and mapped to the prefab
        /// names looked up in ZNetScene; any word not listed makes its entry unusable.
        /// </summary>
        private static readonly Dictionary<string, string> Stations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "workbench", "piece_workbench" }, { "forge", "forge" }, { "stonecutter", "piece_stonecutter" }, { "artisan", "piece_artisanstation" },
            { "cauldron", "piece_cauldron" }, { "blackforge", "blackforge" }, { "galdr", "piece_magetable" }, { "preptable", "piece_preptable" },
            { "meadcauldron", "piece_MeadCauldron" }
        };

        /// <summary>
        /// The text Apply last worked on, so the same unusable entries are not warned about on
        /// every pass.
        /// </summary>
        private static string _told;

        /// <summary>
        /// Uses whatever ObjectDB.instance is at the time; when there is none yet, Apply returns
        /// without doing anything.
        /// </summary>
        internal static void Init() => ConfigSync.Changed += () => Apply(ObjectDB.instance);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ObjectDB), "UpdateRegisters")]
        private static void Apply(ObjectDB __instance)
        {
            if (__instance == null || RecipeChanges == null)
            {
                return;
            }
            // Restoring first makes each pass start from the recipes' own values; without it a
            // recipe turned off or given new costs would keep that change after its entry is
            // deleted.
            foreach (KeyValuePair<Recipe, Kept> kept in Own)
            {
                if (kept.Key == null) continue;
                kept.Key.m_amount = kept.Value.Amount;
                kept.Key.m_enabled = kept.Value.Enabled;
                kept.Key.m_resources = kept.Value.Resources;
                kept.Key.m_craftingStation = kept.Value.Station;
                kept.Key.m_minStationLevel = kept.Value.Level;
            }
            string text = RecipeChanges.Value ?? "";
            List<string> unread = new List<string>();
            // Blank pieces, such as after a trailing ';', are skipped; each entry Change cannot
            // use is kept for the warning.
            foreach (string raw in text.Split(';'))
            {
                if (raw.Trim().Length > 0 && !Change(__instance, raw.Trim())) unread.Add(raw.Trim());
            }
            // Warns only when some entry failed and the text differs from the last one seen; _told
            // is updated even when every entry worked.
            if (unread.Count > 0 && _told != text)
            {
                Plugin.Log.LogWarning("Recipe changes: could not use " + string.Join("; ", unread) + ".");
            }
            _told = text;
        }

        /// <summary>One change: "Item xN: Resin 8, Coal 4+2 @ workbench 2", "Item: off" or "Item @ forge 1".</summary>
        private static bool Change(ObjectDB db, string entry)
        {
            // Parsed from the right: the text after the last '@' is the station, then the text
            // after the first ':' is the cost list, and what is left is the item name with an
            // optional count. For "Item x2: Resin 8, Coal 4+2 @ workbench 2" the station is
            // "workbench 2", the costs "Resin 8, Coal 4+2" and the head "Item x2".
            string station = null, needs = null;
            int at = entry.LastIndexOf('@');
            if (at >= 0) { station = entry.Substring(at + 1).Trim(); entry = entry.Substring(0, at); }
            int colon = entry.IndexOf(':');
            if (colon >= 0) { needs = entry.Substring(colon + 1).Trim(); entry = entry.Substring(0, colon); }
            string[] head = entry.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // The head is the item name alone, or the name and one count word; three or more words
            // fail the entry.
            if (head.Length == 0 || head.Length > 2) return false;
            int amount = 0;
            // The count must be x or X and a positive whole number: "x3" gives 3, while "x0" or
            // "3" fail. An amount of 0 leaves the recipe's yield as it is.
            if (head.Length == 2 && !(head[1].StartsWith("x", StringComparison.OrdinalIgnoreCase) && int.TryParse(head[1].Substring(1), out amount) && amount > 0)) return false;
            List<Piece.Requirement> resources = null;
            // A cost list of "off" leaves resources null, which later turns the recipe off; with
            // no ':' at all, needs is null and the costs stay.
            if (needs != null && !needs.Equals("off", StringComparison.OrdinalIgnoreCase))
            {
                resources = new List<Piece.Requirement>();
                foreach (string part in needs.Split(','))
                {
                    string[] words = part.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Each cost is "Name" (1), "Name n" or "Name n+m"; "Coal 4+2" gives 4 Coal
                    // plus 2 more per level.
                    string[] counts = words.Length == 2 ? words[1].Split('+') : new[] { "1" };
                    // An empty part, say from a trailing comma, more than two words, or an item
                    // name the database does not know fails the whole entry.
                    GameObject item = words.Length is 1 or 2 ? db.GetItemPrefab(words[0]) : null;
                    int each = 0, more = 0;
                    if (item == null || counts.Length > 2 || !int.TryParse(counts[0], out each) || counts.Length == 2 && !int.TryParse(counts[1], out more)) return false;
                    resources.Add(new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = each, m_amountPerLevel = more });
                }
            }
            CraftingStation made = null;
            // A station with no level number gets level 1; "none" clears the station.
            int level = 1;
            if (station != null)
            {
                string[] words = station.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words.Length > 2 || words.Length == 2 && !int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out level)) return false;
                if (!words[0].Equals("none", StringComparison.OrdinalIgnoreCase))
                {
                    // Until ZNetScene exists, every named station fails its entry.
                    made = Stations.TryGetValue(words[0], out string prefab) && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab)?.GetComponent<CraftingStation>() : null;
                    if (made == null) return false;
                }
            }
            bool found = false;
            // Every recipe whose item prefab name matches, case-insensitively, is changed, so an
            // item with several recipes has all of them edited; no match makes the entry fail.
            foreach (Recipe recipe in db.m_recipes)
            {
                if (recipe == null || recipe.m_item == null || !recipe.m_item.name.Equals(head[0], StringComparison.OrdinalIgnoreCase)) continue;
                found = true;
                // Only the first capture is kept, so Own holds each recipe's values from before
                // this code changed it.
                if (!Own.ContainsKey(recipe))
                {
                    Own[recipe] = new Kept { Amount = recipe.m_amount, Enabled = recipe.m_enabled, Resources = recipe.m_resources, Station = recipe.m_craftingStation, Level = recipe.m_minStationLevel };
                }
                // "off" only turns the recipe off; its yield, costs and station stay as they were
                // unless the entry also sets them.
                if (needs != null && resources == null) recipe.m_enabled = false;
                if (amount > 0) recipe.m_amount = amount;
                if (resources != null) recipe.m_resources = resources.ToArray();
                // With "none" the station is null and the level stored is 0, whatever level was
                // written.
                if (station != null) { recipe.m_craftingStation = made; recipe.m_minStationLevel = made != null ? level : 0; }
            }
            return found;
        }
    }
}
