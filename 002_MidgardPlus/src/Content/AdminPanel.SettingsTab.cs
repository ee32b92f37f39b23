/*
 * Builds and repaints the admin panel's settings tab: a toolbar with a search box and two filter
 * toggles, a mod list on the left, an entry list on the right and a scrolling description card
 * below it. BuildSettings lays the widgets out once and keeps them in shared static fields, then
 * FillSettings repaints both lists from cached rows using the current search text, filter flags
 * and picked mod. CachedMods builds one ModConfig per loaded plugin that has a config file and one
 * SettingRow per key. It keeps that cache until a config event marks it stale or the plugin or key
 * count moves. A plugin or key that fails to read is logged once and left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MidgardPlus.Content;

internal static partial class AdminPanel
{
    /// <summary>
    /// Every toolbar listener resets _settingShown to SettingPage before repainting, so a changed
    /// filter starts again from the first page.
    /// </summary>
    private static void BuildSettings(GUIManager instance)
    {

        RectTransform tools = TopBar(38f);

        InputField search = CreateInputField(tools, Loc.T("panel_settings_search"), InputField.ContentType.Standard, _settingSearch, null);
        Sized(search, 0f, 38f, 1f);
        // Each keystroke stores the text, with null turned into an empty string, and resets
        // paging. The repaint itself is handed to Later rather than run inside the listener.
        search.onValueChanged.AddListener(value =>
        {
            _settingSearch = value ?? "";
            _settingShown = SettingPage;
            Later(() => FillSettings(GUIManager.Instance));
        });

        Button clearedButton = MakeButton(tools, Loc.T("panel_only_changed"), _changedOnly);
        Sized(clearedButton, 150f, 38f);
        clearedButton.onClick.AddListener(() =>
        {
            _changedOnly = !_changedOnly;
            _settingShown = SettingPage;
            SetActive(clearedButton, _changedOnly);
            // The extra message appears only on a client connected to a server, not on a host and
            // not when there is no network session.
            if (_changedOnly && ZNet.instance != null && !ZNet.instance.IsServer())
            {
                Say(Loc.T("panel_only_changed_say"));
            }
            FillSettings(GUIManager.Instance);
        });
        Squeeze(clearedButton, 100f);

        Button onButton = MakeButton(tools, Loc.T("panel_only_on"), _onlyOn);
        Sized(onButton, 150f, 38f);
        onButton.onClick.AddListener(() =>
        {
            _onlyOn = !_onlyOn;
            _settingShown = SettingPage;
            SetActive(onButton, _onlyOn);
            FillSettings(GUIManager.Instance);
        });
        Squeeze(onButton, 100f);

        // The chip row is pinned 42 to 72 units below the body's top, just under the 38-unit
        // toolbar. Both scroll lists start 80 units down so they sit below it.
        _chipRow = NewRect("Chips", _body);
        _chipRow.anchorMin = new Vector2(0f, 1f);
        _chipRow.anchorMax = new Vector2(1f, 1f);
        _chipRow.pivot = new Vector2(0.5f, 1f);
        _chipRow.offsetMin = new Vector2(0f, -72f);
        _chipRow.offsetMax = new Vector2(0f, -42f);
        HorizontalLayoutGroup chips = _chipRow.gameObject.AddComponent<HorizontalLayoutGroup>();
        chips.spacing = 6f;
        chips.childControlWidth = true;
        chips.childControlHeight = true;
        chips.childForceExpandWidth = false;
        chips.childForceExpandHeight = false;
        chips.childAlignment = TextAnchor.MiddleLeft;

        // The mod list runs the full height at ModsWidth wide. The entry list takes the remaining
        // width after a 12-unit gap and stops 86 units above the bottom, which leaves room for the
        // 76-unit description card.
        _modList = MakeScroll(_body, out ScrollRect modScroll);
        Place((RectTransform)modScroll.transform, new Vector2(0, 0), new Vector2(0, 1), Vector2.zero, new Vector2(ModsWidth, -80));

        _entryList = MakeScroll(_body, out _entryScroll);
        Place((RectTransform)_entryScroll.transform, new Vector2(0, 0), new Vector2(1, 1), new Vector2(ModsWidth + 12, 86), new Vector2(0, -80));

        RectTransform about = NewRect("About", _body);
        Place(about, new Vector2(0, 0), new Vector2(1, 0), new Vector2(ModsWidth + 12, 0), new Vector2(0, 76));
        Fill(about.gameObject, Round, Card);

        // The card reuses MakeScroll but clears the viewport's background and turns off inertia,
        // so the hint text scrolls in plain steps.
        ScrollRect aboutScroll;
        RectTransform aboutList = MakeScroll(about, out aboutScroll);
        RectTransform viewport = (RectTransform)aboutScroll.transform;
        Stretch(viewport, 0f, 0f, 0f, 0f);
        viewport.GetComponent<Image>().color = Color.clear;
        VerticalLayoutGroup aboutLayout = aboutList.GetComponent<VerticalLayoutGroup>();
        aboutLayout.padding = new RectOffset(8, 0, 4, 4);
        aboutLayout.spacing = 0f;
        aboutScroll.inertia = false;
        aboutScroll.scrollSensitivity = 36f;

        _describe = Label(aboutList, Loc.T("panel_describe_hint"), 14, Muted);

        // The DescribeBox component on the card is handed both the label and its scroll rect.
        _describeBox = about.gameObject.AddComponent<DescribeBox>();
        _describeBox.Label = _describe;
        _describeBox.Scroll = aboutScroll;

        FillSettings(instance);
    }

    // ---------------------------------------------------------------- settings

    // The search, the flag and the mod picked all repaint at once.
    private static void RefreshSettings(bool fresh = true)
    {
        // Does nothing unless the panel exists, the settings tab is showing and the entry list is
        // built. With fresh true the row cache is marked stale, so CachedMods rebuilds it. With
        // false the repaint reuses the cached rows.
        if (_panel == null || _tab != Tab.Settings || _entryList == null)
        {
            return;
        }

        if (fresh)
        {
            RowsStale();
        }

        // The scroll position is kept as a 0 to 1 fraction, where 1 is the top. The layout is
        // rebuilt before the fraction is put back; otherwise the content would still have its old
        // size and the fraction would land in the wrong place.
        float at = _entryScroll != null ? _entryScroll.verticalNormalizedPosition : 1f;
        FillSettings(GUIManager.Instance);
        if (_entryScroll != null)
        {
            // Asked for now rather than next frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_entryList);
            _entryScroll.verticalNormalizedPosition = at;
        }
    }

    /// <summary>
    /// Repaints the mod list and the entry list from the cached rows. If the picked mod is no
    /// longer listed, the first mod is picked instead. A row passes keep only if it passes every
    /// active filter: search text, changed-only and on-only.
    /// </summary>
    private static void FillSettings(GUIManager instance)
    {
        if (_modList == null || _entryList == null)
        {
            return;
        }

        List<ModConfig> mods = CachedMods();
        Dictionary<ModConfig, List<SettingRow>> rows = _rowsCache;
        if (mods.Count > 0 && !mods.Any(m => m.Guid == _mod))
        {
            _mod = mods[0].Guid;
        }

        string needle = (_settingSearch ?? "").Trim();
        bool searching = needle.Length > 0;
        bool cutDown = searching || _changedOnly || _onlyOn;
        KnowOurRows(mods, rows);

        FoldButtons.Clear();
        Func<SettingRow, bool> keep = row =>
            (!searching || Matches(row, needle)) &&
            (!_changedOnly || Changed(row)) &&
            (!_onlyOn || SwitchedOn(row));

        // The chips are built from the filtered rows of all mods while searching, and otherwise
        // from the picked mod's rows only.
        ViewChips((searching
            ? (IEnumerable<SettingRow>)mods.SelectMany(m => rows[m])
            : rows.Where(pair => pair.Key.Guid == _mod).SelectMany(pair => pair.Value))
            .Where(keep).ToList());

        int allCount = 0;
        Clear(_modList);
        foreach (ModConfig info in mods)
        {
            // With no filter active, each mod shows its full row count. With a filter on, mods
            // with no matching row are left out of the list, but allCount still adds every mod's
            // full count because it is added before the skip.
            int shown = cutDown ? rows[info].Count(keep) : rows[info].Count;
            allCount += rows[info].Count;
            if (cutDown && shown == 0)
            {
                continue;
            }

            string guid = info.Guid;
            // No button is highlighted while searching, since the results span all mods. Clicking
            // a button picks that mod, clears the search and reshows the tab.
            Button button = MakeButton(_modList, info.Name, !searching && guid == _mod, () =>
            {
                _mod = guid;
                _settingSearch = "";
                _settingShown = SettingPage;
                ShowTab();
            });
            Sized(button, -1f, 50f, 1f);
            Look look = button.GetComponent<Look>();
            look.Label.alignment = TextAnchor.UpperLeft;
            Stretch(look.Label.rectTransform, 12f, 6f, 10f, 0f);

            // A search takes precedence over changed-only for the caption key, and any other case
            // uses the plain settings count. For example, a search with 3 matches uses
            // panel_mod_found with 3.
            string how = Loc.Plural(searching ? "panel_mod_found" : _changedOnly ? "panel_mod_changed" : "panel_mod_settings", shown);
            Text version = Label(button.transform, info.Version + "  ·  " + how, 12, Muted, TextAnchor.LowerLeft);
            Stretch(version.rectTransform, 12f, 0f, 10f, 6f);
            look.Sub = version;
            look.Paint();
        }

        Clear(_entryList);
        // connected means a client of a server. host means this machine is the server and is
        // either dedicated or has at least one peer. The banner shows for an admin client or for
        // such a host, and never for a lone local game.
        bool connected = ZNet.instance != null && !ZNet.instance.IsServer();
        bool admin = connected && LocalAdmin();
        bool host = ZNet.instance != null && ZNet.instance.IsServer() && (ZNet.instance.IsDedicated() || ZNet.instance.GetPeers().Count > 0);
        if (connected && admin || host)
        {
            Note(_entryList, $"<color=#d9a441>{Loc.T("panel_changes_go_server")}</color>  " +
                             Loc.T("panel_mods_settings_count", mods.Count, allCount));
        }

        List<SettingRow> shownRows;
        if (!searching)
        {
            // Without a search only the picked mod is drawn. This is null only when no mod is
            // picked, for example when the mod list is empty.
            ModConfig mod = mods.FirstOrDefault(m => m.Guid == _mod);
            if (mod == null)
            {
                Note(_entryList, Loc.T("panel_no_mods"));
                return;
            }

            Header(_entryList, mod.Name + "  " + mod.Version);

            OverrideNote();
            // Rows must pass both keep and InView to be drawn.
            shownRows = rows[mod].Where(keep).Where(InView).ToList();
            if (shownRows.Count == 0)
            {
                TopNote(mod, connected, admin);
                // true is passed only when the mod has no keys at all, so an empty mod gets a
                // different message from one whose keys were all filtered out.
                Nothing(rows[mod].Count == 0);
                return;
            }
        }
        else
        {
            // A search collects every mod's matching rows, in mod order.
            shownRows = mods.SelectMany(m => rows[m].Where(keep).Where(InView)).ToList();
            if (shownRows.Count == 0)
            {
                Nothing(false);
                return;
            }
        }

        // The filter state is joined into one key for Expanding, such as "ice|True|False". Once
        // _left rises above zero, later groups go straight to Sections without a header or a top
        // note.
        _built = 0;
        _left = 0;
        Expanding(cutDown, needle + "|" + _changedOnly + "|" + _onlyOn);
        // GroupBy keeps the order of first appearance, so the groups follow the mod order of
        // shownRows.
        foreach (IGrouping<ModConfig, SettingRow> group in shownRows.GroupBy(r => r.Mod))
        {
            if (_left > 0)
            {
                Sections(group.ToList(), connected, admin);
            }
            else
            {
                if (searching)
                {
                    Header(_entryList, group.Key.Name);
                }
                TopNote(group.Key, connected, admin);
                Sections(group.ToList(), connected, admin);
            }
        }

        MoreButton();
    }

    /// <summary>
    /// With empty set, this only reports that the mod has no settings. Otherwise a search picks
    /// between a changed-only message and a general no-match message, and without a search
    /// Filtering() picks between "nothing matches" and "none changed". The "show everything" button
    /// is added only while Filtering() is true.
    /// </summary>
    private static void Nothing(bool empty)
    {
        if (empty)
        {
            Note(_entryList, Loc.T("panel_mod_no_settings"));
            return;
        }

        string why = (_settingSearch ?? "").Trim().Length > 0
            ? (_changedOnly ? "panel_no_changed_match" : "panel_no_setting_match")
            : Filtering() ? "panel_nothing_matches" : "panel_mod_none_changed";
        Note(_entryList, Loc.T(why));
        if (!Filtering())
        {
            return;
        }

        Button all = MakeButton(Row(_entryList, 40f), Loc.T("panel_show_everything"), false, ShowEverything);
        Sized(all, 0f, 38f, 1f);
    }

    private static void OverrideNote()
    {
        // The note appears only when at least one setting is overridden now, and that count goes
        // into the plural text.
        int owned = OverriddenNow().Count;
        if (owned > 0)
        {
            Note(_entryList, $"<color=#d9a441>{Loc.Plural("panel_server_decides_note", owned)}</color>");
        }
    }

    // Judged against the value the box sits on now. Our own settings settle against the vanilla value,
    // every other mod's against its written default.
    private static bool Changed(SettingRow row)
    {
        // The fallback is worked out once per row and cached on it. A null result becomes an empty
        // string, so ??= will not run the lookup again on later calls.
        row.Fallback ??= (row.Mod.Ours
            ? VanillaOf(row)
            : Serialize(row.Entry.DefaultValue, row.Entry.SettingType)) ?? "";
        return !Same(row.Shown, row.Fallback);
    }
    /// <summary>
    /// Picks one of five notes. When not connected as a client, the text depends on whether the mod
    /// is ours. As a client, our mod gets its own text, and any other mod gets text that depends on
    /// admin.
    /// </summary>
    private static void TopNote(ModConfig mod, bool client, bool admin)
    {
        if (!client)
        {
            Note(_entryList, Loc.T(mod.Ours ? "panel_top_ours_host" : "panel_top_other_host"));
            return;
        }

        if (mod.Ours)
        {
            Note(_entryList, Loc.T("panel_top_ours_client"));
            return;
        }

        string why = Loc.T(admin ? "panel_top_other_admin" : "panel_top_other_notadmin");
        Note(_entryList, why);
    }

    /// <summary>
    /// The needle is matched case-insensitively against the key, section, mod name and description
    /// text. For our own rows, the title, the about text and the section's display word are
    /// searched too.
    /// </summary>
    private static bool Matches(SettingRow row, string needle) =>
        Has(row.Definition.Key, needle) ||
        Has(row.Definition.Section, needle) ||
        Has(row.Mod.Name, needle) ||
        row.Entry.Description?.Description is { } text &&
        Has(text, needle) ||
        row.Mod.Ours && (
            Has(TitleOf(row), needle) ||
            Has(AboutOf(row), needle) ||
            Has(SettingWords.Section(row.Definition.Section), needle));

    /// <summary>
    /// Null text never matches. The needle arrives already trimmed by FillSettings.
    /// </summary>
    private static bool Has(string text, string needle) =>
        text != null && text.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;

    // The plugins and every mod's keys counted, or -1 when a file can't be read.
    private static int RowKeys()
    {
        // Gives -1 before any cache exists or when any file's Count throws. For example, 4 plugins
        // with files of 10 and 25 keys give 39, and CachedMods uses that total as a fingerprint.
        if (_modsCache == null)
        {
            return -1;
        }

        int total = Chainloader.PluginInfos.Count;
        foreach (ModConfig mod in _modsCache)
        {
            try
            {
                if (mod.File != null)
                {
                    total += mod.File.Count;
                }
            }
            catch (Exception)
            {
                return -1;
            }
        }

        return total;
    }
    /// <summary>
    /// The second overload fits the EventHandler signature, so it can subscribe directly to config
    /// and sync events.
    /// </summary>
    private static void RowsStale() => _rowsStale = true;
    private static void RowsStale(object sender, EventArgs args) => _rowsStale = true;
    private static List<ModConfig> CachedMods()
    {
        int plugins = Chainloader.PluginInfos.Count;
        // The cache is kept only while nothing is marked stale and neither the plugin count nor the
        // key count has moved. A plugin loading later, or a key another mod binds later, forces a
        // full rebuild.
        if (!_rowsStale && _modsCache != null && plugins == _rowsPlugins && RowKeys() == _rowsKeys)
        {
            return _modsCache;
        }

        // ConfigSync.Changed is subscribed only once, no matter how often the cache is rebuilt.
        if (!_rowsHooked)
        {
            _rowsHooked = true;
            ConfigSync.Changed += RowsStale;
        }

        List<ModConfig> mods = ListMods();
        Dictionary<ModConfig, List<SettingRow>> rows = new();
        foreach (ModConfig mod in mods)
        {
            // RowsWatched holds the files already hooked, so each ConfigFile gets its handlers
            // once even though every rebuild creates new ModConfig objects.
            if (mod.File != null && RowsWatched.Add(mod.File))
            {
                mod.File.SettingChanged += RowsStale;
                mod.File.ConfigReloaded += RowsStale;
            }

            rows[mod] = Rows(mod);
        }

        // _rowsKeys is taken last, after _modsCache holds the new list, so RowKeys counts that
        // list rather than returning -1.
        _modsCache = mods;
        _rowsCache = rows;
        _rowsPlugins = plugins;
        _rowsStale = false;
        _rowsKeys = RowKeys();
        return mods;
    }
    /// <summary>
    /// PluginInfos is copied first, so a failure while listing it is logged and gives an empty
    /// list. Plugins with no metadata or no config file are skipped. For our own GUID,
    /// Plugin.Settings replaces the instance config and the name is fixed. The result puts ours
    /// first, then the rest by name, ignoring case.
    /// </summary>
    private static List<ModConfig> ListMods()
    {
        List<ModConfig> mods = new();
        List<KeyValuePair<string, PluginInfo>> loaded;
        try
        {
            loaded = Chainloader.PluginInfos.ToList();
        }
        catch (Exception ex)
        {
            Skip("the mod list", ex.Message);
            return mods;
        }

        foreach (KeyValuePair<string, PluginInfo> pair in loaded)
        {
            try
            {
                PluginInfo info = pair.Value;
                if (info == null || info.Metadata == null)
                {
                    Skip(pair.Key, "no plugin info");
                    continue;
                }

                bool ours = info.Metadata.GUID == OursWord;
                ConfigFile file = info.Instance != null ? info.Instance.Config : null;
                if (ours && Plugin.Settings != null)
                {
                    file = Plugin.Settings;
                }

                if (file == null)
                {
                    Skip(info.Metadata.GUID, "no config loaded");
                    continue;
                }

                mods.Add(new ModConfig
                {
                    Guid = info.Metadata.GUID,
                    Name = ours ? "MidgardPlus" : (info.Metadata.Name ?? info.Metadata.GUID),
                    Version = info.Metadata.Version != null ? info.Metadata.Version.ToString() : "",
                    File = file,
                    Ours = ours,
                });
            }
            catch (Exception ex)
            {
                Skip(pair.Key, ex.Message);
            }
        }

        return mods.OrderBy(m => m.Ours ? 0 : 1).ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }
    /// <summary>
    /// Keys are sorted ordinally by section and then by key, so uppercase sorts before lowercase:
    /// "B" comes before "a". Our own entries are read from Plugin.Settings.
    /// </summary>
    private static List<SettingRow> Rows(ModConfig mod)
    {
        List<SettingRow> rows = new();
        List<ConfigDefinition> keys;
        try
        {
            keys = mod.File.Keys
                .OrderBy(d => d.Section, StringComparer.Ordinal)
                .ThenBy(d => d.Key, StringComparer.Ordinal)
                .ToList();
        }
        catch (Exception ex)
        {
            Skip(mod.Guid, ex.Message);
            return rows;
        }

        foreach (ConfigDefinition definition in keys)
        {
            try
            {
                ConfigEntryBase entry = mod.Ours ? Plugin.Settings[definition] : mod.File[definition];
                // The value every client is using, not the one written on this machine, so the whole list here can be looked at the same way.
                string serialized = entry.GetSerializedValue();
                if (mod.Ours)
                {
                    // The effective value is looked up by "Section/Key". When it is null, the
                    // locally written value is kept.
                    serialized = ConfigSync.EffectiveValue(definition.Section + "/" + definition.Key) ?? serialized;
                }

                // A row is secret if the setting is marked that way or its value looks secret. A
                // secret row's Shown text is left empty, so the value is not drawn.
                bool secret = IsSecretSetting(mod.Ours, definition, entry) || HiddenValues.ValueLooksSecret(serialized);
                rows.Add(new SettingRow
                {
                    Mod = mod,
                    Definition = definition,
                    Entry = entry,
                    Shown = secret ? "" : serialized ?? "",
                    Secret = secret,
                });
            }
            catch (Exception ex)
            {
                Skip(mod.Guid + " " + definition.Section + "/" + definition.Key, ex.Message);
            }
        }

        return rows;
    }

    // A failure is named in the log once, and the part that failed is skipped.
    private static void Skip(string what, string why)
    {
        // The set is keyed on item and reason together, so the same failure logs once, while a new
        // reason for the same item logs again.
        if (Skipped.Add(what + "|" + why))
        {
            Plugin.Log.LogInfo("Admin panel skipped " + what + ": " + why);
        }
    }
}
