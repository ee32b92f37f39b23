/*
 * Builds the admin panel's spawner tab: a top bar with search, amount, level and spawn button, a
 * row of filter chips, and a scrolling list of prefabs. SpawnIndex turns the scene's prefabs into
 * a sorted, cached list of SpawnInfo, using Describe to sort each one into a category and an
 * origin. FillSpawnerList filters and orders that cache into rows. Clicking a row sets _picked,
 * which Spawn later reads along with the amount, level, tamed and trait fields. The choices live
 * in static fields, so they survive a rebuild of the tab. The file also holds the keepsake guide
 * card and the weather helpers, which read EnvMan's weathers, rank them by wind, and set or
 * release one through console commands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MidgardPlus.Content {
    // The spawner UI, built on demand.
    internal static partial class AdminPanel {
        /// <summary>
        /// The layout runs in three bands: the top bar, then the chip row placed from 46 to 78
        /// units below the body's top, then the scroll area starting 84 units down. The offsets
        /// here and in the Place calls below must stay in step, or the bands overlap.
        /// </summary>
        static void BuildCreatures(GUIManager instance) {
            RectTransform bar = TopBar(38f);
            InputField search = CreateInputField(bar, Loc.T("panel_creatures_search"), InputField.ContentType.Standard, _search);
            Sized(search, 0f, 38f, 1f);
            Squeeze(search, 150f);
            // Null becomes an empty string so the Trim in FillSpawnerList never sees null. The
            // refill goes through Later rather than a direct call.
            search.onValueChanged.AddListener(value => {
                _search = value ?? "";
                Later(FillSpawnerList);
            });
            // On a narrow layout the amount field gets no label, which leaves room for the other
            // controls.
            if (!Narrow)
                FitLabel(bar, Loc.T("panel_how_many"), 70f);
            // Only the raw text is stored here. Spawn reads the live field text and clamps it, so
            // a blank or huge entry is tolerated at that point.
            _amount = CreateInputField(bar, "1", InputField.ContentType.IntegerNumber, _spawnAmount);
            Sized(_amount, 80f, 38f, 0f);
            _amount.onValueChanged.AddListener(value => _spawnAmount = value ?? "1");
            FitLabel(bar, Loc.T("panel_level"), 44f);
            _level = CreateInputField(bar, "1", InputField.ContentType.IntegerNumber, _spawnLevel);
            Sized(_level, 80f, 38f, 0f);
            _level.onValueChanged.AddListener(value => _spawnLevel = value ?? "1");
            Button spawn = MakeButton(bar, Loc.T("panel_spawn"), true, Spawn);
            Sized(spawn, 140f, 38f, 0f);
            Squeeze(spawn, 90f);

            RectTransform meta = NewRect("Spawn", _body);
            Place(meta, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -78f), new Vector2(0f, -46f));
            HorizontalLayoutGroup row = meta.gameObject.AddComponent<HorizontalLayoutGroup>();
            row.spacing = 6f;
            row.childControlWidth = true;
            row.childControlHeight = true;
            row.childForceExpandWidth = false;
            row.childForceExpandHeight = false;
            row.childAlignment = TextAnchor.MiddleLeft;
            _pickedText = Label(meta, Picked(), 14, Muted, TextAnchor.MiddleLeft, false);
            _pickedText.verticalOverflow = VerticalWrapMode.Truncate;
            _pickedText.resizeTextForBestFit = true;
            _pickedText.resizeTextMinSize = 10;
            _pickedText.resizeTextMaxSize = 14;
            Sized(_pickedText, 0f, 30f, 1f);
            Squeeze(_pickedText, 120f);

            // Each chip is shown as active only when it differs from its default. Every picker
            // callback updates the chip's label and highlight, then refills the list.
            Button category = Chip(meta, Loc.T(_category), _category != CatCreatures, 130f);
            category.onClick.AddListener(() => ShowPicker((RectTransform)category.transform, Categories, _category,
                pick => {
                    _category = pick;
                    SetText(category, Loc.T(pick));
                    SetActive(category, pick != CatCreatures);
                    FillSpawnerList();
                }, key => Loc.T(key)));
            // These four options are exactly the origins Describe can produce once it folds
            // unknown origins into OtherMods.
            Button origin = Chip(meta, FilterName(_spawnOrigin), _spawnOrigin != AllOrigins, 120f);
            origin.onClick.AddListener(() => ShowPicker((RectTransform)origin.transform,
                new[] { AllOrigins, "Vanilla", "MidgardPlus", OtherMods }, _spawnOrigin,
                pick => {
                    _spawnOrigin = pick;
                    SetText(origin, FilterName(pick));
                    SetActive(origin, pick != AllOrigins);
                    FillSpawnerList();
                }, FilterName));
            Button faction = Chip(meta, FactionName(_faction), _faction != AllFactions, 120f);
            faction.onClick.AddListener(() => {
                // The faction list is built at click time from the current index, so it follows a
                // rebuilt index. Blank factions are left out, and the rest are sorted by the name
                // shown to the user, not by the raw value.
                List<string> factions = new List<string> { AllFactions };
                factions.AddRange(SpawnIndex().Select(s => s.Faction)
                    .Where(f => f.Length > 0).Distinct()
                    .OrderBy(f => FactionName(f), StringComparer.OrdinalIgnoreCase));
                ShowPicker((RectTransform)faction.transform, factions, _faction, pick => {
                    _faction = pick;
                    SetText(faction, FactionName(pick));
                    SetActive(faction, pick != AllFactions);
                    FillSpawnerList();
                }, FactionName);
            });
            Button sort = Chip(meta, Loc.T(SpawnSorts[_spawnSort]), _spawnSort > 0, 110f);
            sort.onClick.AddListener(() => ShowPicker((RectTransform)sort.transform, SpawnSorts,
                SpawnSorts[_spawnSort], pick => {
                    // IndexOf gives -1 for a pick that isn't in SpawnSorts, and Max turns that
                    // into 0, the default sort.
                    _spawnSort = Mathf.Max(0, Array.IndexOf(SpawnSorts, pick));
                    SetText(sort, Loc.T(SpawnSorts[_spawnSort]));
                    SetActive(sort, _spawnSort > 0);
                    FillSpawnerList();
                }, key => Loc.T(key)));
            Button tamed = Chip(meta, Loc.T("admin_tamed"), _tamed, 100f);
            // Tamed affects only spawning, so toggling it does not refill the list.
            tamed.onClick.AddListener(() => { _tamed = !_tamed; SetActive(tamed, _tamed); });
            // Off without the module: the trait names a menace it doesn't have
            // then, and spawning writes data nothing reads.
            if (Affixes.On) {
                Button trait = Chip(meta, TraitName(_trait), _trait > 0, 110f);
                // The options are the strings 0 to 4, parsed back with 0 as the fallback. This is
                // the same number TraitName and Spawn use.
                trait.onClick.AddListener(() => ShowPicker((RectTransform)trait.transform,
                    new[] { "0", "1", "2", "3", "4" }, _trait.ToString(CultureInfo.InvariantCulture),
                    pick => {
                        _trait = ParseInt(pick, 0);
                        SetText(trait, TraitName(_trait));
                        SetActive(trait, _trait > 0);
                    }, t => TraitName(ParseInt(t, 0))));
            }

            // The scroll area fills the body from 84 units below the top down to the bottom edge.
            _content = MakeScroll(_body, out ScrollRect scroll);
            Place((RectTransform)scroll.transform, new Vector2(0f, 0f), new Vector2(1f, 1f),
                Vector2.zero, new Vector2(0f, -84f));
            FillSpawnerList();
        }

        // 0 is the base, then the four traits - Spawn reads this same number.
        static string TraitName(int trait) {
            // The number is clamped before the cast to Affix. For example, 7 is named as 4, while
            // 0 or -2 give the "none" text.
            return trait <= 0 ? Loc.T("admin_trait_none") : Affixes.NameOf((Affix)Mathf.Clamp(trait, 0, 4));
        }

        // A localized name where one exists; the raw faction name otherwise.
        static string FactionName(string faction) {
            if (string.IsNullOrEmpty(faction) || faction == AllFactions)
                return Loc.T(AllFactions);
            // For example, a faction named "Boss" looks up "admin_faction_boss". The key counts as
            // existing only if the English table has it.
            string key = "admin_faction_" + faction.ToLowerInvariant();
            return Loc.Has("English", key) ? Loc.T(key) : faction;
        }

        static string Picked() {
            return string.IsNullOrEmpty(_picked) ? Loc.T("panel_pick_creature_hint") : Loc.T("panel_picked", _pickedLabel);
        }

        static void FillSpawnerList() {
            // Nothing is done when the list has not been built or another tab is showing. Clearing
            // CreatureRows along with the children keeps the highlight loop away from rows that
            // are gone.
            if (_content == null || _tab != Tab.Creatures) return;
            Clear(_content);
            CreatureRows.Clear();

            List<SpawnInfo> index = SpawnIndex();
            string needle = (_search ?? "").Trim();
            // All filters must pass together. The search matches the display name or the prefab
            // name, ignoring case, and an empty search matches everything.
            List<SpawnInfo> matches = index.Where(e => InCategory(e)
                && (_spawnOrigin == AllOrigins || e.Origin == _spawnOrigin)
                && (_faction == AllFactions || e.Faction == _faction)
                && (needle.Length == 0
                    || e.Name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0
                    || e.Prefab.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            // Sort 0 keeps the index order, which is display name. Sort 1 orders by prefab name.
            // Sort 2 drops everything not recently spawned.
            switch (_spawnSort) {
                case 1: matches = matches.OrderBy(e => e.Prefab, StringComparer.OrdinalIgnoreCase).ToList(); break;
                case 2:
                    // Only what was spawned, in the order AdminTools keeps it.
                    List<string> recent = AdminTools.RecentlySpawned.ToList();
                    // Matches are ordered by their position in AdminTools' list, looked up with a
                    // linear IndexOf on each comparison.
                    matches = matches.Where(e => recent.Contains(e.Prefab))
                        .OrderBy(e => recent.IndexOf(e.Prefab)).ToList();
                    break;
            }

            if (matches.Count == 0) {
                // The recent sort always gets the "none recent" text. Otherwise the message tells
                // an empty index apart from a search or filter that matched nothing.
                Note(_content, Loc.T(_spawnSort == 2 ? "admin_recent_none" : index.Count == 0 ? "panel_list_empty" : "panel_creatures_nomatch"));
                return;
            }
            // When there are too many, a note gives the count, but the first ListLimit matches are
            // still listed.
            if (matches.Count > ListLimit)
                Note(_content, Loc.Plural("panel_too_many", matches.Count, ListLimit));
            foreach (SpawnInfo info in matches.Take(ListLimit)) {
                string prefab = info.Prefab;
                // Captured now; _spawnIndex is rebuilt, never changed under a live row.
                string label = info.Name;
                // The row is created active when it is the current pick, so a refill keeps the
                // chosen creature marked.
                Button row = IconRow(_content, label, prefab, info.Icon, prefab == _picked,
                    () => {
                        _picked = prefab;
                        _pickedLabel = label + " (" + prefab + ")";
                        if (_pickedText != null) _pickedText.text = Picked();
                        // A click marks only the clicked prefab's row and clears the rest. Null
                        // values are skipped.
                        foreach (var pair in CreatureRows) {
                            if (pair.Value != null)
                                SetActive(pair.Value, pair.Key == prefab);
                        }
                    }, Narrow ? 180f : 220f);
                // Rows are keyed by prefab name, and this map is the only way the click handler
                // reaches the other rows.
                CreatureRows[prefab] = row;
            }
        }

        // Called when the instance changes: the index holds the world's prefabs.
        internal static void ForgetIcons() {
            // Clearing both caches makes the next SpawnIndex call rebuild from the current scene.
            _items = null;
            _spawnIndex = null;
        }

        static bool InCategory(SpawnInfo entry) {
            if (_category == CatAll) return true;
            // The Creatures category covers bosses as well. Any other category must match exactly.
            if (_category == CatCreatures) return entry.Category == CatCreatures || entry.Category == CatBosses;
            return entry.Category == _category;
        }

        // Everything the game can spawn, or plant as a build piece, with what it is
        // and where it comes from. Rebuilt when the scene or its prefab count changes.
        static List<SpawnInfo> SpawnIndex() {
            ZNetScene scene = ZNetScene.instance;
            // When the scene or localization is not ready, a fresh empty list is returned and not
            // cached, so the next call tries again.
            if (scene == null || Localization.instance == null || scene.m_prefabs == null) return new List<SpawnInfo>();
            // The cache is reused only while it is the same scene object with the same prefab
            // count. Nothing else about the prefabs is compared.
            if (_spawnIndex != null && _spawnFrom == scene && _spawnCount == scene.m_prefabs.Count) return _spawnIndex;
            Dictionary<string, string> itemOrigins = new Dictionary<string, string>(StringComparer.Ordinal);
            // If two items share a prefab name, the later origin overwrites the earlier one.
            foreach (ItemInfo item in Items()) itemOrigins[item.Prefab] = item.Origin;
            List<SpawnInfo> built = new List<SpawnInfo>();
            foreach (GameObject prefab in scene.m_prefabs) {
                if (prefab == null || MissingIcons.IsCreatureWeapon(prefab)) continue;
                try {
                    // Describe can throw on an unusual prefab. The catch logs through Skip and
                    // moves on to the next prefab.
                    built.Add(Describe(prefab, itemOrigins));
                } catch (Exception e) {
                    // One prefab that trips must not cost the others their rows.
                    Skip("spawner entry " + prefab.name, e.Message);
                }
            }
            // Case-insensitive display-name order is what the default sort shows without any
            // further ordering.
            _spawnIndex = built.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
            _spawnFrom = scene;
            _spawnCount = scene.m_prefabs.Count;
            return _spawnIndex;
        }

        static SpawnInfo Describe(GameObject prefab, Dictionary<string, string> itemOrigins) {
            string key = prefab.name;
            // The defaults are the prefab name as the display name and the "other" category. The
            // checks below overwrite them when they apply.
            SpawnInfo entry = new SpawnInfo { Prefab = key, Name = key, Item = prefab, Category = CatOther };
            Character ch = prefab.GetComponent<Character>();
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            Piece piece = prefab.GetComponent<Piece>();
            // The checks run in order and the first one that fits wins. A prefab with both
            // Character and ItemDrop counts as a creature, and the player prefab falls through to
            // the later checks.
            if (ch != null && prefab.GetComponent<Player>() == null) {
                entry.Category = ch.m_boss ? CatBosses : CatCreatures;
                entry.Faction = ch.m_faction.ToString();
                string name = Localization.instance.Localize(ch.m_name ?? "");
                // A localized name that still starts with "$" is an untranslated token, so the
                // prefab name is kept in that case.
                if (!string.IsNullOrEmpty(name) && !name.StartsWith("$", StringComparison.Ordinal)) entry.Name = name;
                entry.Icon = TrophyIcon(prefab);
            } else if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null) {
                entry.Category = CatItems;
                string name = Localization.instance.Localize(drop.m_itemData.m_shared.m_name ?? "");
                if (!string.IsNullOrEmpty(name) && !name.StartsWith("$", StringComparison.Ordinal)) entry.Name = name;
                Sprite[] icons = drop.m_itemData.m_shared.m_icons;
                // An item's first icon is used. An item with no icons gets no icon.
                entry.Icon = icons != null && icons.Length > 0 ? icons[0] : null;
            } else if (piece != null) {
                entry.Category = CatPieces;
                string name = Localization.instance.Localize(piece.m_name ?? "");
                if (!string.IsNullOrEmpty(name) && !name.StartsWith("$", StringComparison.Ordinal)) entry.Name = name;
                entry.Icon = piece.m_icon;
            } else if (key.StartsWith("fx_", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("vfx_", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("sfx_", StringComparison.OrdinalIgnoreCase)) {
                entry.Category = CatEffects;
            }
            // Origin is decided in this order: the item origin, then the MP_ prefix, then the
            // vanilla list. For example, "MP_Wolf" with no item entry becomes MidgardPlus. While
            // VanillaPrefabs is empty, every remaining prefab counts as Vanilla.
            if (itemOrigins.TryGetValue(key, out string origin)) {
                entry.Origin = origin;
            } else if (key.StartsWith("MP_", StringComparison.Ordinal)) {
                entry.Origin = "MidgardPlus";
            } else if (VanillaPrefabs.Count == 0 || VanillaPrefabs.Contains(key)) {
                entry.Origin = "Vanilla";
            } else {
                // Another mod's, or a prefab spawned at run time - not this build's.
                entry.Origin = OtherMods;
            }
            // An Items origin the chips below don't name - an alias, or a mod the
            // file didn't stamp - falls in with the rest instead of dropping out.
            if (entry.Origin != "Vanilla" && entry.Origin != "MidgardPlus" && entry.Origin != OtherMods)
                entry.Origin = OtherMods;
            return entry;
        }

        static void Spawn() {
            // A missing pick is reported before any permission check. When the permission check
            // fails or the tab is hidden, nothing is said.
            if (string.IsNullOrEmpty(_picked)) { Say(Loc.T("panel_pick_first")); return; }
            if (!Allowed() || _tab != Tab.Creatures) return;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(_picked) : null;
            if (prefab == null) { Say(Loc.T("admin_no_prefab", _picked)); return; }
            // Text that cannot be parsed falls back to 1. Amount is then clamped to 1–1000 and
            // level to 1–100, so "5000" spawns 1000 and a level of "0" becomes 1.
            int amount = Mathf.Clamp(ParseInt(_amount != null ? _amount.text : "1", 1), 1, 1000);
            int level = Mathf.Clamp(ParseInt(_level != null ? _level.text : "1", 1), 1, 100);
            // The trait is passed as 0 whenever the module is off, whatever the chip holds. The
            // number actually spawned comes back as done.
            int done = AdminTools.Spawn(prefab, amount, level, _tamed, Affixes.On ? _trait : 0, 0);
            // The message gets level minus one, so level 3 is shown as 2.
            string message = Loc.T("admin_spawned", done, _picked, level - 1);
            // This builds a line like "spawn Troll 5 3 tamed trait 2". The line records the
            // requested amount, not done.
            AdminTools.Record("spawn " + _picked + " " + amount + " " + level
                + (_tamed ? " tamed" : "") + (_trait > 0 && Affixes.On ? " trait " + _trait : ""), message);
            Say(message);
            // The recent sort changes with every spawn.
            if (_spawnSort == 2) FillSpawnerList();
        }

        // A guide card listing which keepsakes have been found. Shown only with
        // the module on or once any was seen.
        static void VetrCard(Transform parent) {
            // The seen set is still checked when the module is off, so keepsakes found earlier
            // keep the card visible.
            HashSet<string> seen = Vetr.Seen(Player.m_localPlayer);
            if (!Vetr.On && seen.Count == 0) return;
            int found = 0;
            // Keepsakes are counted by their Short key, the same key used in the checklist loop
            // below.
            foreach (Vetr.Keepsake type in Vetr.All) if (seen.Contains(type.Short)) found++;
            StringBuilder body = new StringBuilder();
            body.Append(Vetr.SeasonOn
                ? Loc.T("vetr_guide_on", found, Vetr.All.Length)
                : Loc.T("vetr_guide_off", found, Vetr.All.Length));
            foreach (Vetr.Keepsake type in Vetr.All) {
                bool known = seen.Contains(type.Short);
                string name = Loc.T("vetr_" + type.Token + "_name");
                body.Append('\n');
                // Found keepsakes are drawn in green with [x]. The others use the Muted colour as
                // rich-text hex.
                body.Append(known
                    ? "<color=#9fd47a>[x] " + name + "</color>"
                    : "<color=#" + ColorUtility.ToHtmlStringRGB(Muted) + ">[  ] " + name + "</color>");
            }
            body.Append('\n');
            // The last line either reports completion or gives the trophy hint.
            body.Append(Vetr.Complete(seen)
                ? Loc.T("vetr_guide_done")
                : Loc.T("vetr_guide_trophy"));
            GuideCard(parent, Loc.T("vetr_guide_title"), body.ToString());
        }

        // Each weather EnvMan knows, once per name, most wind first.
        static List<WeatherChoice> WeatherChoices() {
            List<WeatherChoice> names = new List<WeatherChoice>();
            EnvMan env = EnvMan.instance;
            // When EnvMan or any required accessor is missing, the result is an empty list.
            // Callers treat that as no weather known.
            List<EnvSetup> list = env != null && WeatherList != null ? WeatherList(env) : null;
            if (list == null || WeatherName == null) return names;
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (EnvSetup setup in list) {
                if (setup == null) continue;
                string key = WeatherName(setup);
                // Empty names are skipped. For a repeated name only the first setup counts,
                // because a second Add returns false.
                if (string.IsNullOrEmpty(key) || !seen.Add(key)) continue;
                // A missing wind accessor counts as zero wind.
                float low = WeatherWindLow != null ? WeatherWindLow(setup) : 0f;
                float high = WeatherWindHigh != null ? WeatherWindHigh(setup) : 0f;
                names.Add(new WeatherChoice {
                    Name = key,
                    Waves = Mathf.Clamp(low, WindFloor, WindCeiling) * 2f + Mathf.Clamp(high, WindFloor, WindCeiling),
                    Raw = Mathf.Min(low, 1000f) * 2f + Mathf.Min(high, 1000f)
                });
            }
            // Waves for ordering, raw for telling two equal ones apart, then the name.
            names.Sort((a, b) => {
                // Arguments are compared b against a, so higher scores come first. Ties go to the
                // higher Raw score and then to ordinal name order.
                int waves = b.Waves.CompareTo(a.Waves);
                if (waves != 0) return waves;
                int raw = b.Raw.CompareTo(a.Raw);
                return raw == 0 ? string.CompareOrdinal(a.Name, b.Name) : raw;
            });
            return names;
        }

        internal static List<string> WeatherNames() {
            List<string> names = new List<string>();
            foreach (WeatherChoice choice in WeatherChoices()) names.Add(choice.Name);
            // Unlike WeatherChoices, this list is alphabetical, ignoring case.
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        // The windiest weather, or empty when none is known.
        static string BiggestWaves() {
            List<WeatherChoice> choices = WeatherChoices();
            // WeatherChoices sorts windiest first, so index 0 is the top pick.
            return choices.Count > 0 ? choices[0].Name : "";
        }

        static string HeldWeather() {
            EnvMan env = EnvMan.instance;
            // No EnvMan, no accessor, or nothing held all give an empty string, which WeatherLabel
            // shows as normal weather.
            return env == null || WeatherHeld == null ? "" : WeatherHeld(env) ?? "";
        }

        static string WeatherLabel() {
            string held = HeldWeather();
            return Loc.T("panel_weather_pick", string.IsNullOrEmpty(held) ? Loc.T("panel_weather_normal") : held);
        }

        static void RefreshWeather() {
            // The guard covers calls made before WeatherRow has created the button.
            if (_weatherButton != null) SetText(_weatherButton, WeatherLabel());
        }

        // Through the console's env command.
        static void SetWeather(string name) {
            if (string.IsNullOrEmpty(name) || Console.instance == null || !Allowed()) return;
            // The weather is set through the console's env command, and the label is refreshed
            // afterwards from HeldWeather.
            Run("env " + name);
            RefreshWeather();
            Say(Loc.T("panel_weather_set", name));
        }

        // Clears a held weather through resetenv.
        static void ReleaseWeather() {
            if (Console.instance == null || !Allowed()) return;
            Run("resetenv");
            RefreshWeather();
            Say(Loc.T("panel_weather_released"));
        }

        static void WeatherRow(Transform parent) {
            // The windiest name is read once, for the button label only. The label stays the same
            // until the row is rebuilt, while a click looks it up again.
            string biggest = BiggestWaves();
            RectTransform row = Row(parent, 40f);
            _weatherButton = MakeButton(row, WeatherLabel(), false, null);
            Sized(_weatherButton, 0f, 38f, 1f);
            _weatherButton.onClick.AddListener(() => {
                // The choices are re-read on each click, so the picker shows the current list,
                // windiest first. Only the top entry gets the waves tag.
                List<WeatherChoice> choices = WeatherChoices();
                if (choices.Count == 0) { Say(Loc.T("panel_weather_none")); return; }
                List<string> names = new List<string>();
                foreach (WeatherChoice choice in choices) names.Add(choice.Name);
                string top = names[0];
                ShowPicker((RectTransform)_weatherButton.transform, names, HeldWeather(), SetWeather,
                    option => string.Equals(option, top, StringComparison.Ordinal) ? Loc.T("panel_weather_waves_tag", option) : option);
            });
            Sized(MakeButton(row, Loc.T("panel_weather_waves", string.IsNullOrEmpty(biggest) ? Loc.T("panel_weather_unknown") : biggest), false, () => {
                string name = BiggestWaves();
                if (string.IsNullOrEmpty(name)) { Say(Loc.T("panel_weather_none")); return; }
                SetWeather(name);
            }), 0f, 38f, 1f);
            Sized(MakeButton(row, Loc.T("panel_weather_release"), false, ReleaseWeather), 0f, 38f, 1f);
        }
    }
}
