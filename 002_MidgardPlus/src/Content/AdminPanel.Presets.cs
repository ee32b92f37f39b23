using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

namespace MidgardPlus.Content;

// The Presets tab: this mod's settings saved as named sets (kept in the BepInEx folder), put back
// here with undo, or sent by an admin client to the server as one request (PresetRpc). A set holds
// the values that differ from their defaults and every key the mod knew when it was saved: a key
// it knew without a value goes back to its default, a key added since is left alone.
internal static partial class AdminPanel
{
    private const string PresetFileName = "midgardplus-presets.json";
    private static List<SavedSet> _presets;
    private static readonly List<List<Change>> PresetUndo = new List<List<Change>>();

    private static string PresetPath => Path.Combine(Paths.BepInExRootPath, PresetFileName);

    private static List<SavedSet> Presets()
    {
        if (_presets != null) return _presets;
        try { if (File.Exists(PresetPath)) _presets = JsonConvert.DeserializeObject<List<SavedSet>>(File.ReadAllText(PresetPath)); }
        catch (Exception e) { Plugin.Log.LogWarning("Could not read the saved setting sets: " + e.Message); }
        return _presets ??= new List<SavedSet>();
    }

    private static void KeepPresets()
    {
        try { File.WriteAllText(PresetPath, JsonConvert.SerializeObject(Presets(), Formatting.Indented)); }
        catch (Exception e) { Plugin.Log.LogWarning("Could not save the setting sets: " + e.Message); }
    }

    private static void BuildPresets()
    {
        var bar = TopBar(38f);
        var name = CreateInputField(bar, Loc.T("preset_name_hint"), InputField.ContentType.Standard, _presetName);
        Sized(name, 0f, 38f, 1f);
        name.onValueChanged.AddListener(value => _presetName = value ?? "");
        Sized(MakeButton(bar, Loc.T("preset_save"), false, SavePreset), 190f, 38f, 0f);
        Sized(MakeButton(bar, Loc.T("preset_undo", PresetUndo.Count), false, UndoPreset), 110f, 38f, 0f);

        _content = MakeScroll(_body, out var scroll);
        Place((RectTransform)scroll.transform, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(0f, -48f));
        var sets = Presets();
        if (sets.Count == 0) Note(_content, Loc.T("preset_none"));
        foreach (var set in sets)
        {
            var row = CardRow(_content, 44f);
            LabelCell(row, AuditNoTags(set.Name) + "\n<size=13><color=#a99bb0>" + Loc.T("preset_about", set.Values.Count,
                set.SavedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), set.ModVersion) + "</color></size>");
            FixedButton(row, Loc.T("preset_apply"), 110f, false, () => ApplyPreset(set));
            if (RemoteAdmin()) FixedButton(row, Loc.T("panel_change_server"), 170f, false, () => SendPreset(set));
            FixedButton(row, Loc.T("preset_delete"), 100f, false, () =>
            {
                if (!Sure("delete preset " + set.Name)) return;
                Presets().Remove(set);
                KeepPresets();
                ShowTab();
            });
        }
    }

    private static void SavePreset()
    {
        string name = (_presetName ?? "").Trim();
        var settings = Plugin.Settings;
        if (settings == null) { Say(Loc.T("panel_settings_not_ready")); return; }
        if (name.Length == 0 || name.Length > PresetNameLimit) { Say(Loc.T("preset_name_needed", PresetNameLimit)); return; }
        // A set saved under a name already kept takes its place.
        var sets = Presets();
        if (sets.Count(s => !string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)) >= PresetLimit) { Say(Loc.T("preset_full", PresetLimit)); return; }
        var set = new SavedSet
        {
            SavedAt = DateTime.UtcNow,
            Name = name,
            ModVersion = typeof(Plugin).GetCustomAttribute<BepInPlugin>()?.Version?.ToString() ?? "",
        };
        foreach (var definition in settings.Keys)
        {
            var entry = settings[definition];
            // Secrets are never kept in a set, nor put back by one.
            if (IsSecretSetting(true, definition, entry)) continue;
            string id = definition.Section + "/" + definition.Key, value = PresetNow(definition, entry, true);
            set.Knew.Add(id);
            if (value != Serialize(entry.DefaultValue, entry.SettingType)) set.Values[id] = value;
        }
        if (set.Values.Count > PresetMost) { Say(Loc.T("preset_too_big", PresetMost)); return; }
        sets.RemoveAll(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        sets.Insert(0, set);
        KeepPresets();
        Say(Loc.T("preset_saved", name, set.Values.Count));
        ShowTab();
    }

    // What a setting holds: on a connected client, for the server (or when saving what is in force),
    // a server setting's value is the server's.
    private static string PresetNow(ConfigDefinition definition, ConfigEntryBase entry, bool server)
    {
        string key = definition.Section + "/" + definition.Key;
        return server && ConfigSync.RemoteSession && ConfigSync.IsSynced(key) ? ConfigSync.EffectiveValue(key) : entry.GetSerializedValue();
    }

    // The set as section, key and value, only where it would change what is held here or, for the
    // server, what the server holds.
    private static List<string[]> PresetValues(SavedSet set, bool server)
    {
        var values = new List<string[]>();
        var settings = Plugin.Settings;
        if (settings == null) return values;
        foreach (string id in set.Knew)
        {
            int cut = id.IndexOf('/');
            var definition = cut < 0 ? null : new ConfigDefinition(id.Substring(0, cut), id.Substring(cut + 1));
            if (definition == null || !settings.ContainsKey(definition)) continue;
            var entry = settings[definition];
            string value = set.Values.TryGetValue(id, out var kept) ? kept : Serialize(entry.DefaultValue, entry.SettingType);
            if (value != PresetNow(definition, entry, server)) values.Add(new[] { definition.Section, definition.Key, value });
        }
        return values;
    }

    // Writes the values into this mod's file, saved and pushed once; each change is logged with the
    // mark (none: left to the server) and kept in undo. Secret settings are never written.
    private static int PresetWrite(List<string[]> values, string who, string id, string mark, List<Change> undo)
    {
        var settings = Plugin.Settings;
        int changed = 0;
        foreach (var value in values)
        {
            var definition = new ConfigDefinition(value[0], value[1]);
            if (!settings.ContainsKey(definition) || RemoteSecret(OursWord, value[0], value[1], value[2])) continue;
            var entry = settings[definition];
            string before = entry.GetSerializedValue();
            entry.SetSerializedValue((value[2] ?? "").Trim());
            if (entry.GetSerializedValue() == before) continue;
            changed++;
            undo?.Add(new Change { Definition = definition, Entry = entry, Value = before });
            if (mark != null) AuditRecord(who, id, OursWord, value[0], value[1], before, entry.GetSerializedValue(), false, mark);
        }
        if (!settings.SaveOnConfigSet)
        {
            settings.Save();
            Plugin.SavedSettings();
        }
        LockKept(settings);
        if (ZNet.instance != null && ZNet.instance.IsServer()) ConfigSync.PushToEveryone();
        return changed;
    }

    // Put back here; a connected client's own log is left to the server, as with a single setting.
    private static string LocalMark(string name) => ZNet.instance != null && !ZNet.instance.IsServer() ? null : "local preset: " + name;

    private static void ApplyPreset(SavedSet set)
    {
        if (!Allowed()) return;
        if (Plugin.Settings == null) { Say(Loc.T("panel_settings_not_ready")); return; }
        var undo = new List<Change>();
        int changed = PresetWrite(PresetValues(set, false), AuditLocalName(), AdminLock.LocalFullId(), LocalMark(set.Name), undo);
        if (undo.Count > 0) PresetUndo.Add(undo);
        if (PresetUndo.Count > PresetUndoLimit) PresetUndo.RemoveAt(0);
        Say(Loc.T("preset_applied", set.Name, changed));
        ShowTab();
    }

    private static void UndoPreset()
    {
        if (!Allowed()) return;
        if (PresetUndo.Count == 0) { Say(Loc.T("preset_nothing_to_undo")); return; }
        var last = PresetUndo[PresetUndo.Count - 1];
        PresetUndo.RemoveAt(PresetUndo.Count - 1);
        int changed = PresetWrite(last.Select(c => new[] { c.Definition.Section, c.Definition.Key, c.Value }).ToList(),
            AuditLocalName(), AdminLock.LocalFullId(), LocalMark("undo"), null);
        Say(Loc.T("preset_undone", changed));
        ShowTab();
    }

    private static void SendPreset(SavedSet set)
    {
        if (!Allowed()) return;
        var peer = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
        if (peer == null || ZRoutedRpc.instance == null) { Say(Loc.T("panel_no_server")); return; }
        // The order is name, count, then section, key and value for each; OnPresetRequest reads it back so.
        var values = PresetValues(set, true);
        var package = new ZPackage();
        package.Write(set.Name);
        package.Write(values.Count);
        foreach (var value in values)
        {
            package.Write(value[0]);
            package.Write(value[1]);
            package.Write(value[2]);
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, PresetRpc, package);
        Say(Loc.T("preset_sent", set.Name, values.Count));
    }

    /// <summary>Server side. An admin's set: name, count, then section, key and value for each of
    /// this mod's settings; checked as a single setting is, written as one change, answered once.</summary>
    internal static void OnPresetRequest(long sender, ZPackage package)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null || ZRoutedRpc.instance == null || !TakeRequest(sender)) return;
        string name;
        var values = new List<string[]>();
        try
        {
            name = package.ReadString();
            int count = package.ReadInt();
            if (count < 0 || count > PresetMost || name.Length > PresetNameLimit)
            {
                Refuse(sender, Loc.T("rest_admin_old_client"), "the preset was not in the current form");
                return;
            }
            for (int i = 0; i < count; i++) values.Add(new[] { package.ReadString(), package.ReadString(), package.ReadString() });
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Could not read a preset from " + PeerText(sender) + ": " + e.Message);
            return;
        }
        string who = AuditPeerName(sender), id = AdminLock.FullId(HostOf(sender));
        if (!IsAdmin(sender))
        {
            AuditRecord(who, id, OursWord, "preset", name, "", values.Count.ToString(CultureInfo.InvariantCulture), false, "REFUSED: not a server admin");
            Refuse(sender, Loc.T("panel_only_admin_change"), "not a server admin, tried the preset " + name);
            return;
        }
        if (!AdminLock.PeerAllowed(HostOf(sender)))
        {
            AuditRecord(who, id, OursWord, "preset", name, "", values.Count.ToString(CultureInfo.InvariantCulture), false, "REFUSED: not on Admin panel Steam IDs");
            Refuse(sender, AdminLock.Locked, "an admin but not on Admin panel Steam IDs, tried the preset " + name);
            return;
        }
        int changed = PresetWrite(values, who, id, "preset: " + name, null);
        Plugin.Log.LogInfo("Admin " + PeerText(sender) + " applied the preset " + name + ": " + changed + " settings changed.");
        Answer(sender, Loc.T("preset_applied", name, changed));
    }
}
