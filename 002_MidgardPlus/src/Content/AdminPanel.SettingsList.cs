using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace MidgardPlus.Content;

// The settings list's internals: the scope chips, grouping by section with folds, paging by
// SettingPage rows, the filters, and the description box with its links to other settings.
internal static partial class AdminPanel
{
    // Our own rows by key, so a description can link to them.
    private static void KnowOurRows(List<ModConfig> mods, Dictionary<ModConfig, List<SettingRow>> rows)
    {
        _ourRows = new Dictionary<string, SettingRow>(StringComparer.OrdinalIgnoreCase);
        foreach (var mod in mods)
        {
            if (!mod.Ours || !rows.TryGetValue(mod, out var list)) continue;
            foreach (var row in list) _ourRows[row.Definition.Key] = row;
        }
        if (_featureOfKey == null)
        {
            _featureOfKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < SettingFeatures.Length; i++)
                for (int k = 2; k < SettingFeatures[i].Length; k++)
                    if (!_featureOfKey.ContainsKey(SettingFeatures[i][k])) _featureOfKey[SettingFeatures[i][k]] = i;
        }
    }

    // Which of the scopes a row falls in: the server's, yours, yours while it follows the server,
    // or a key.
    private static Scope ScopeOf(SettingRow row)
    {
        if (row.ScopeKind < 0)
        {
            var type = row.Entry.SettingType;
            string id = row.Definition.Section + "/" + row.Definition.Key;
            if (type == typeof(KeyboardShortcut) || type == typeof(KeyCode)) row.ScopeKind = (int)Scope.Keys;
            else if (!row.Mod.Ours) row.ScopeKind = (int)Scope.Server;
            else if (ConfigSync.IsOption(id)) row.ScopeKind = (int)Scope.Follows;
            else if (ConfigSync.IsSynced(id)) row.ScopeKind = (int)Scope.Server;
            else row.ScopeKind = (int)Scope.Yours;
        }
        return (Scope)row.ScopeKind;
    }

    private static void ViewChips(List<SettingRow> rows)
    {
        if (_chipRow == null) return;
        Clear(_chipRow);
        foreach (var scope in ScopeOrder)
        {
            int count = scope == Scope.All ? rows.Count : rows.Count(r => ScopeOf(r) == scope);
            var picked = scope;
            var chip = Chip(_chipRow, Loc.T("panel_scope_" + scope.ToString().ToLowerInvariant(), count), _scope == scope, 130f);
            chip.onClick.AddListener(() =>
            {
                _scope = picked;
                _settingShown = SettingPage;
                FillSettings(Jotunn.Managers.GUIManager.Instance);
            });
        }
        if (_mod == OursWord)
        {
            var simple = Chip(_chipRow, Loc.T("panel_simple_view"), _simpleView, 130f);
            simple.onClick.AddListener(() =>
            {
                _simpleView = !_simpleView;
                _settingShown = SettingPage;
                FillSettings(Jotunn.Managers.GUIManager.Instance);
            });
        }
    }

    private static bool InView(SettingRow row)
    {
        if (_scope != Scope.All && ScopeOf(row) != _scope) return false;
        return !_simpleView || !row.Mod.Ours || SimpleKeys.Contains(row.Definition.Key);
    }

    internal static bool Filtering() => _changedOnly || _onlyOn || _scope != Scope.All || _simpleView;

    internal static void ShowEverything()
    {
        _changedOnly = false;
        _onlyOn = false;
        _scope = Scope.All;
        _simpleView = false;
        _settingSearch = "";
        _settingShown = SettingPage;
        Open(Tab.Settings);
    }

    // A switch is on when it reads true; any other setting of our features is on with its feature's
    // main switch, and everything else counts as on.
    private static bool SwitchedOn(SettingRow row)
    {
        if (row.Entry.SettingType == typeof(bool)) return IsTrue(row.Shown);
        if (row.Mod.Ours && _featureOfKey != null && _featureOfKey.TryGetValue(row.Definition.Key, out int feature)
            && _ourRows != null && _ourRows.TryGetValue(SettingFeatures[feature][2], out var main)
            && main.Entry.SettingType == typeof(bool))
        {
            return IsTrue(main.Shown);
        }
        return true;
    }

    // While the list is cut down, every group opens; the folds the user shut come back with the view.
    internal static void Expanding(bool cutDown, string key)
    {
        _expanding = cutDown;
        if (_shutFor != key)
        {
            Shut.Clear();
            _shutFor = key;
        }
    }

    // The rows of one mod in groups: ours by the panel's groups in their order, others by section.
    // Rows past the page are counted into _left for the more button.
    private static void Sections(List<SettingRow> rows, bool connected, bool admin)
    {
        LoadFolds();
        var groups = rows.GroupBy(GroupName).OrderBy(g => GroupRank(g.Key)).ThenBy(g => g.Key, StringComparer.Ordinal);
        foreach (var group in groups)
        {
            string name = group.Key;
            bool shut = !_expanding ? Folds.Contains(name) : Shut.Contains(name);
            if (_built < _settingShown)
            {
                var head = MakeButton(_entryList, (shut ? "+  " : "-  ") + GroupTitle(name) + "  (" + group.Count() + ")", false, () =>
                {
                    var set = _expanding ? Shut : Folds;
                    if (!set.Remove(name)) set.Add(name);
                    if (!_expanding) SaveFolds();
                    RefreshSettings(false);
                });
                Sized(head, -1f, 34f, 1f);
                head.gameObject.AddComponent<FoldMark>().Open = !shut;
                FoldButtons[name] = head.gameObject;
            }
            if (shut) continue;
            foreach (var row in group)
            {
                if (_built >= _settingShown)
                {
                    _left++;
                    continue;
                }
                SettingEntry(_entryList, row, connected, admin);
                _built++;
            }
        }
    }

    private static string GroupName(SettingRow row) =>
        row.Mod.Ours && GroupOfSection.TryGetValue(row.Definition.Section, out string group) ? group : row.Mod.Name + "|" + row.Definition.Section;

    private static int GroupRank(string name)
    {
        int at = Array.IndexOf(GroupOrder, name);
        return at < 0 ? GroupOrder.Length : at;
    }

    private static string GroupTitle(string name)
    {
        int bar = name.IndexOf('|');
        return bar >= 0 ? name.Substring(bar + 1) : Loc.T(name);
    }

    private static string FoldsKey => FoldsPrefix + (_foldsOwner ??= Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "");

    private static void LoadFolds()
    {
        if (_foldsSaved) return;
        _foldsSaved = true;
        foreach (string name in PlayerPrefs.GetString(FoldsKey, "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            Folds.Add(name);
    }

    private static void SaveFolds()
    {
        PlayerPrefs.SetString(FoldsKey, string.Join(";", Folds));
        PlayerPrefs.Save();
    }

    // The rows past the page, another page at a press.
    internal static void MoreButton()
    {
        if (_left <= 0 || _entryList == null) return;
        var more = MakeButton(Row(_entryList, 40f), Loc.Plural("panel_show_more", _left, Math.Min(_left, SettingPage)), false, () =>
        {
            _settingShown += SettingPage;
            RefreshSettings(false);
        });
        Sized(more, 0f, 38f, 1f);
    }

    // Our settings settle against the game's own way.
    private static string VanillaOf(SettingRow row) =>
        ConfigSync.VanillaValue(row.Definition.Section + "/" + row.Definition.Key) ?? Serialize(row.Entry.DefaultValue, row.Entry.SettingType);

    // Two spellings of a value are the same when they match ignoring case and spaces, or as numbers.
    internal static bool Same(string shown, string fallback)
    {
        string a = (shown ?? "").Trim(), b = (fallback ?? "").Trim();
        if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;
        return double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
            && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out double y)
            && Math.Abs(x - y) < 1e-6;
    }

    internal static List<string> OverriddenNow() => new List<string>(ConfigSync.OverriddenKeys);

    // What the player's own value is while the server's is in force.
    internal static string OverrideAbout(string id)
    {
        if (!ConfigSync.IsOverridden(id)) return "";
        return "\n<color=#a99bb0>" + Loc.T("panel_override_about", ConfigSync.OwnValue(id) ?? "") + "</color>";
    }

    // The card of the setting a link jumped to flashes when it is drawn.
    private static void NoteBuilt(SettingRow row, RectTransform card)
    {
        if (_jumpKey == null || !string.Equals(_jumpKey, row.Definition.Key, StringComparison.OrdinalIgnoreCase)) return;
        _jumpKey = null;
        _jumpCard = card;
        _focusWanted = card.gameObject;
        var back = card.GetComponent<Image>();
        if (back != null) card.gameObject.AddComponent<Flash>().Begin(back);
    }

    private static void PushDetail(AboutText about)
    {
        if (_describeBox != null && about != null) _describeBox.Show(about, true);
    }

    // Names of our other settings in quotes become links to them.
    private static string LinkDescription(SettingRow row, string raw, string heading, List<AboutLink> links)
    {
        if (!row.Mod.Ours || _ourRows == null) return raw;
        string text = raw;
        foreach (var key in _ourRows.Keys)
        {
            if (string.Equals(key, row.Definition.Key, StringComparison.OrdinalIgnoreCase)) continue;
            string quoted = "\"" + key + "\"";
            int at = text.IndexOf(quoted, StringComparison.OrdinalIgnoreCase);
            if (at < 0) continue;
            string shown = "<color=" + LinkColour + ">" + quoted + "</color>";
            text = text.Substring(0, at) + shown + text.Substring(at + quoted.Length);
            links.Add(new AboutLink { Start = -1, Length = quoted.Length, Guid = OursWord, Key = key });
        }
        return text;
    }

    // The text with its links placed on the visible (tag free) characters the box measures.
    private static AboutText Wrap(string text, List<AboutLink> links)
    {
        string visible = Visible(text);
        foreach (var link in links)
        {
            if (link.Start >= 0) continue;
            link.Start = visible.IndexOf("\"" + link.Key + "\"", StringComparison.OrdinalIgnoreCase);
        }
        links.RemoveAll(l => l.Start < 0);
        return new AboutText { Text = text, Visible = visible, Links = links };
    }

    private static string Visible(string text) => RichTag.Replace(text ?? "", "");

    // A link's setting: its mod picked, the filters cleared, and its card flashed when drawn.
    internal static void JumpToSetting(string guid, string key)
    {
        if (string.IsNullOrEmpty(key)) return;
        _mod = string.IsNullOrEmpty(guid) ? OursWord : guid;
        _settingSearch = "";
        _changedOnly = false;
        _onlyOn = false;
        _scope = Scope.All;
        _simpleView = false;
        _jumpKey = key;
        _settingShown = Math.Max(_settingShown, 100000);
        Open(Tab.Settings);
        _settingShown = SettingPage;
    }
}
