/*
 * Builds the admin panel row for one config setting and carries the chosen value to where it is
 * stored. SettingEntry picks a control from the setting's type and accepted values, and every
 * control shares a one-slot pending value behind a write/read pair; buttons chosen by mode then
 * hand that value to ApplyLocal or ApplyServer. ApplyLocal goes through SetHere or SetFor, reports
 * the result and refreshes the settings view, while ApplyServer sends mod, section, key and value
 * to the server peer as a routed RPC. Key binding runs on the shared capture fields: StartCapture
 * arms them, ListenForKey watches the keys and EndCapture clears them and calls back. SetHere
 * writes, saves, locks and syncs one of this mod's settings and returns the message to show,
 * asking NotInForce whether some other value wins.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace MidgardPlus.Content;

internal static partial class AdminPanel
{
    /// <summary>
    /// Builds one setting row inside parent. Which buttons appear and whether a change applies at
    /// once both follow from the mode chosen below.
    /// </summary>
    private static void SettingEntry(Transform parent, SettingRow row, bool client, bool admin)
    {
        var entry = row.Entry;
        var def = row.Definition;
        // The "Section/Key" form is the one ConfigSync, OverrideAbout and NotInForce look settings
        // up by.
        var id = def.Section + "/" + def.Key;
        // Mode rule: when client is false the row is always Local. Otherwise a row of this mod is
        // Dual if ConfigSync syncs it and Local if not, and a row of another mod is ServerOnly.
        var mode = !client
            ? Mode.Local
            : row.Mod.Ours
                ? (ConfigSync.IsSynced(id) ? Mode.Dual : Mode.Local)
                : Mode.ServerOnly;
        var type = entry.SettingType;
        var accept = entry.Description != null ? entry.Description.AcceptableValues : null;
        var fallback = Serialize(entry.DefaultValue, type);
        var overridden = row.Mod.Ours && ConfigSync.IsOverridden(id);
        var overrideAbout = OverrideAbout(id);
        // These are declared before the closures below because tell and describe capture title and
        // pending, which are only assigned further down.
        AboutText about = null;
        string title = null;
        string[] pending = null;
        Action<string> write = null;
        Func<string> read = null;

        // A card behind the row: the title on the left, the control after
        // it, the buttons on the right.
        var card = NewRect("Setting", parent);
        Fill(card.gameObject, Round, Card);
        var rowLayout = card.gameObject.AddComponent<HorizontalLayoutGroup>();
        rowLayout.padding = new RectOffset(12, 8, 5, 5);
        rowLayout.spacing = 8f;
        rowLayout.childControlWidth = true;
        rowLayout.childControlHeight = true;
        rowLayout.childForceExpandWidth = false;
        rowLayout.childForceExpandHeight = true;
        rowLayout.childAlignment = TextAnchor.MiddleLeft;
        Sized(card, -1f, 46f, 1f);

        // Secret rows, and any call made before pending is filled, announce the title alone.
        // Otherwise the current choice is announced after it; clicks pass true so the new value
        // cuts off any earlier speech.
        Action<bool> tell = interrupt => ControllerUi.Announce(
            row.Secret || pending == null
                ? title
                : title + "  " + ChoiceShown(row, pending[0]),
            interrupt);
        // The detail text is built on the first call only and then reused through ??=.
        Action describe = () => PushDetail(about ??= AboutWithLinks(row, fallback, accept, mode, overrideAbout));

        // When Look fires Enter, the row shows its detail and is announced without interrupting.
        card.gameObject.AddComponent<Look>().Enter = () =>
        {
            describe();
            tell(false);
        };
        NoteBuilt(row, card);

        // Short title, full name in the detail panel.
        title = TitleOf(row);
        // Rows whose value the server overrides get the server tag and gold text.
        var label = Label(card,
            overridden ? title + "  " + Loc.T("panel_server_tag") : title,
            15, overridden ? Gold : TextColor, TextAnchor.MiddleLeft);
        // Hold a fixed width and push from the control side. Without this
        // the title grows with its text, and a long Description eats the
        // row: once the control moves to the right it has nowhere to go and
        // the setting cannot be changed.
        label.verticalOverflow = VerticalWrapMode.Truncate;
        // The label is 170 wide on narrow layouts and 230 otherwise, and Squeeze lets it shrink
        // toward 110.
        Sized(label, Narrow ? 170f : 230f, -1f, 0f);
        Squeeze(label, 110f);

        // Secret rows get their own layout, with none of the value controls below.
        if (row.Secret)
        {
            SecretEntry(card, row, mode, describe);
            return;
        }

        // What has been typed so far, and what Set / Change server write, make
        // up the value. Keeping the writer separate from the reader is what
        // lets a slider, a cycle button and plain text share one layout.
        pending = [row.Shown];
        // In Local mode each control applies its value as soon as it changes. In the other modes
        // now is null, and the value only leaves the row through a button.
        Action<string> now = mode == Mode.Local ? (value => ApplyLocal(row, value)) : (Action<string>)null;
        var routed = false;
        var choices = ListChoices(accept, type);

        // Choices come from an AcceptableValueList and are matched ignoring case. With choices [A,
        // B, C] and pending "C", FindIndex gives 2 and (2+1)%3 gives 0, so the next value is A. A
        // pending value not in the list gives -1, which moves to the first choice.
        if (choices != null && choices.Length > 0)
        {
            var cycle = MakeButton(card, ChoiceShown(row, pending[0]), false, null, false);
            Sized(cycle, 0f, 36f, 1f);
            write = value =>
            {
                pending[0] = value;
                cycle.GetComponentInChildren<Text>().text = ChoiceShown(row, value);
            };
            cycle.onClick.AddListener(() =>
            {
                var at = Array.FindIndex(choices,
                    c => string.Equals(c, pending[0], StringComparison.OrdinalIgnoreCase));
                write(choices[(at + 1) % choices.Length]);
                now?.Invoke(pending[0]);
                tell(true);
            });
            read = () => pending[0];
        }
        else if (row.Mod.Ours && type == typeof(string)
            && id == "1 - Quality of Life/Voice microphone device")
        {
            var mic = MakeButton(card, ProximityVoice.DeviceShown(pending[0]), false, null, false);
            Sized(mic, 0f, 36f, 1f);
            write = value =>
            {
                pending[0] = value;
                mic.GetComponentInChildren<Text>().text = ProximityVoice.DeviceShown(value);
            };
            mic.onClick.AddListener(() =>
            {
                write(ProximityVoice.Cycle(pending[0]));
                now?.Invoke(pending[0]);
                tell(true);
            });

            // A level bar beside the picker, so the chosen microphone can be
            // checked before it is kept.
            var voiceMeter = NewRect("VoiceLevel", card);
            Sized(voiceMeter, 70f, -1f, 0f);
            var track = NewRect("Track", voiceMeter);
            track.anchorMin = new Vector2(0f, 0.4f);
            track.anchorMax = new Vector2(1f, 0.6f);
            track.offsetMin = Vector2.zero;
            track.offsetMax = Vector2.zero;
            var trackGraphic = track.gameObject.AddComponent<Image>();
            trackGraphic.color = new Color(0f, 0f, 0f, 0.45f);
            trackGraphic.raycastTarget = false;
            var level = NewRect("Level", track);
            level.anchorMin = Vector2.zero;
            level.anchorMax = new Vector2(0f, 1f);
            level.offsetMin = Vector2.zero;
            level.offsetMax = Vector2.zero;
            var levelGraphic = level.gameObject.AddComponent<Image>();
            levelGraphic.color = new Color(0.45f, 0.95f, 0.4f, 1f);
            levelGraphic.raycastTarget = false;
            voiceMeter.gameObject.AddComponent<VoiceMeter>().Level = level;

            read = () => pending[0];
        }
        else if (type == typeof(bool))
        {
            var toggle = MakeButton(card,
                Loc.T(IsTrue(pending[0]) ? "panel_on" : "panel_off"),
                IsTrue(pending[0]), null, false);
            Sized(toggle, 110f, 36f, 0f);
            Spacer(card);
            write = value =>
            {
                pending[0] = value;
                toggle.GetComponentInChildren<Text>().text = Loc.T(IsTrue(value) ? "panel_on" : "panel_off");
            };
            toggle.onClick.AddListener(() =>
            {
                write(IsTrue(pending[0]) ? "false" : "true");
                now?.Invoke(pending[0]);
                tell(true);
            });
            read = () => pending[0];
        }
        else if (type.IsEnum && type != typeof(KeyCode) && !type.IsDefined(typeof(FlagsAttribute), false))
        {
            var pick = MakeButton(card, pending[0], false, null, false);
            Sized(pick, 0f, 36f, 1f);
            write = value =>
            {
                pending[0] = value;
                pick.GetComponentInChildren<Text>().text = value;
            };
            var names = Enum.GetNames(type);
            pick.onClick.AddListener(() =>
            {
                // IndexOf is case-sensitive, and a name it does not find gives -1, so the next
                // click picks the first name.
                var at = Array.IndexOf(names, pending[0]);
                write(names[(at + 1) % names.Length]);
                now?.Invoke(pending[0]);
                tell(true);
            });
            read = () => pending[0];
        }
        else if (IsNumber(type))
        {
            var inputField = CreateInputField(card, "", IsWhole(type) ? InputField.ContentType.IntegerNumber : InputField.ContentType.DecimalNumber, pending[0], describe);
            Sized(inputField, 80f, 36f, 0f);

            if (Range(accept, out var mins, out var maxs))
            {
                var minimum = Convert.ToSingle(mins, CultureInfo.InvariantCulture);
                var maximum = Convert.ToSingle(maxs, CultureInfo.InvariantCulture);
                float start;
                // If the pending text does not parse, the slider starts at the range minimum.
                if (!float.TryParse(pending[0], NumberStyles.Float, CultureInfo.InvariantCulture, out start)) start = minimum;

                var slider = MakeSlider(card, minimum, maximum, IsWhole(type), start);
                Sized(slider, 0f, 36f, 1f);
                // A flexible space takes whatever the slider was given back,
                // which left these sliders about forty pixels wide and only
                // showed the handle nub. Size them explicitly, and allow them
                // to be squeezed a little before anything has to wrap.
                var ls = slider.GetComponent<LayoutElement>();
                if (ls == null) ls = slider.gameObject.AddComponent<LayoutElement>();
                ls.minWidth = Narrow ? 80f : 150f;

                // In Local mode the value is applied when the slider is released, using the field
                // text, so a drag does not write every step along the way.
                if (now != null) slider.gameObject.AddComponent<Release>().Up = () => now(inputField.text);

                // The slider writes the field through Number: for a whole type 2.6 becomes "3",
                // for a float 0.12345 becomes "0.123". The field sets the slider without notifying
                // it, so the two do not feed each other in a loop.
                slider.onValueChanged.AddListener(value => inputField.text = Number(value, type));
                inputField.onValueChanged.AddListener(text =>
                {
                    if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                        slider.SetValueWithoutNotify(value);
                });
                var range = Label(card, Loc.T("panel_range", Plain(mins), Plain(maxs)), 13, Muted, TextAnchor.MiddleCenter);
                Sized(range, 78f, -1f, 0f);
                Squeeze(range, Narrow ? 0f : 60f);
            }
            else Spacer(card);

            // read takes the field text itself, so a button sends digits that have been typed but
            // not yet committed.
            write = value => { inputField.text = value; pending[0] = value; };
            read = () => inputField.text;
            if (now != null) inputField.onEndEdit.AddListener(value => now(value));
            routed = now == null;
        }
        else if (type == typeof(KeyboardShortcut) || type == typeof(KeyCode))
        {
            var bind = MakeButton(card, KeyLabel(pending[0]), false, null, false);
            Sized(bind, 0f, 36f, 1f);
            write = value => { pending[0] = value; bind.GetComponentInChildren<Text>().text = KeyLabel(value); };

            var keyType = type;
            bind.onClick.AddListener(() =>
            {
                bind.GetComponentInChildren<Text>().text = Loc.T("rest_bind_listening");
                StartCapture(keyType, value =>
                {
                    write(value);
                    now?.Invoke(value);
                }, () => write(pending[0]));
            });
            read = () => pending[0];
        }
        else
        {
            var inputField = CreateInputField(card, "", InputField.ContentType.Standard, pending[0], describe);
            Sized(inputField, 0f, 36f, 1f);
            write = value => inputField.text = value;
            read = () => inputField.text;
            if (now != null) inputField.onEndEdit.AddListener(value => now(value));
            routed = now == null;
        }

        // Local rows need only Reset, which applies the default at once. In ServerOnly mode,
        // admins send the row's value to the server, and Reset only puts the default into the
        // control until it is sent. Dual rows can change the local value, the server's when the
        // mod allows remote changes, or reset the local value.
        switch (mode)
        {
            case Mode.Local:
                if (routed) FixedButton(card, Loc.T("panel_set"), 70f, onPress: () => ApplyLocal(row, read()));
                FixedButton(card, Loc.T("panel_reset"), 70f, onPress: () => ApplyLocal(row, fallback));
                break;

            case Mode.ServerOnly:
                if (admin)
                {
                    FixedButton(card, Loc.T("panel_change_server"), 150f, onPress: () => ApplyServer(row, read()));
                    FixedButton(card, Loc.T("panel_reset"), 70f, onPress: () => write(fallback));
                }
                else Sized(Label(card, Loc.T("panel_server_admins_only"), 13, Muted, TextAnchor.MiddleCenter), 150f, -1f, 0f);
                break;

            default:
                FixedButton(card, Loc.T("panel_change_mine"), 110f, onPress: () => ApplyLocal(row, read()));
                if (admin && RemoteAllowed(row.Mod.Guid))
                    FixedButton(card, Loc.T("panel_change_server"), 150f, onPress: () => ApplyServer(row, read()));
                else if (admin)
                    Sized(Label(card, Loc.T("rest_admin_not_remote_short"), 13, Muted, TextAnchor.MiddleCenter), 150f, -1f, 0f);
                FixedButton(card, Loc.T("panel_reset"), 70f, onPress: () => ApplyLocal(row, fallback));
                break;
        }
    }

    // A secret is never shown, so the only way in is to type one; an empty
    // field changes nothing. This mod's own secrets are kept in the config file.
    private static void SecretEntry(RectTransform card, SettingRow row, Mode mode, Action describe)
    {
        Sized(Label(card, Loc.T("rest_admin_hidden"), 13, Muted, TextAnchor.MiddleCenter), 90f, -1f, 0f);

        // Server-only secrets, and this mod's settings that Plugin marks secret, get no field at
        // all, only the note.
        if (mode == Mode.ServerOnly || (row.Mod.Ours && Plugin.IsSecret(row.Definition.Section, row.Definition.Key)))
        {
            Spacer(card);
            Sized(Label(card, Loc.T("rest_admin_secret_cfg"), 13, Muted, TextAnchor.MiddleCenter), 220f, -1f, 0f);
            return;
        }

        // The field starts empty and is masked, so a stored secret never appears in it.
        var field = CreateInputField(card, "", InputField.ContentType.Password, "", describe);
        Sized(field, 0f, 36f, 1f);

        FixedButton(card, Loc.T(mode == Mode.Local ? "panel_set" : "panel_change_mine"), 110f, onPress: () =>
        {
            // The field is cleared before the value is applied, so the typed secret does not stay
            // in the row.
            if (field.text.Length == 0) return;
            var typed = field.text;
            field.text = "";
            ApplyLocal(row, typed);
        });
    }

    // An unbound key is an empty value, which is different from having no
    // setting at all, so say so rather than leaving a blank button behind.
    private static string KeyLabel(string value)
    {
        var shown = (value ?? "").Trim();
        return shown.Length == 0 || string.Equals(shown, KeyCode.None.ToString(), StringComparison.OrdinalIgnoreCase)
            ? Loc.T("panel_not_set") : shown;
    }

    // Starting a new capture cancels the one before it.
    private static void StartCapture(Type type, Action<string> done, Action cancel)
    {
        _captureCancel?.Invoke();
        _captureType = type;
        _captureDone = done;
        _captureCancel = cancel;
        _captureSince = Time.unscaledTime;
    }

    /// <summary>
    /// Both callbacks are taken and cleared before either runs, so a callback can start a new
    /// capture without having it wiped. A null value means cancel.
    /// </summary>
    private static void EndCapture(string value)
    {
        var done = _captureDone;
        var cancel = _captureCancel;
        _captureDone = null;
        _captureCancel = null;
        if (value == null) cancel?.Invoke();
        else done?.Invoke(value);
    }

    /// <summary>
    /// A capture is dropped once the panel is gone or 15 seconds have passed. Each call after that
    /// catches at most one key.
    /// </summary>
    private static void ListenForKey()
    {
        if (_panel == null || Time.unscaledTime - _captureSince > 15f)
        {
            EndCapture(null);
            return;
        }
        // The guard holds off right after the capture began, so the same
        // press that opened it is not caught as the answer.
        if (Time.unscaledTime - _captureSince < 0.15f) return;

        if (ControllerUi.CancelPressed()) { EndCapture(null); return; }

        // Built once and then reused. Escape, JoystickButton1, the two main mouse buttons and the
        // modifier keys are left out, so they can cancel, click, or be held as modifiers instead
        // of being bound. Distinct drops repeated values.
        _captureKeys ??= Enum.GetValues(typeof(KeyCode)).Cast<KeyCode>()
            .Where(k => k != KeyCode.None && k != KeyCode.Escape && k != KeyCode.JoystickButton1
                && k != KeyCode.Mouse0 && k != KeyCode.Mouse1
                && Array.IndexOf(CaptureModifiers, k) < 0)
            .Distinct()
            .ToArray();

        var pressed = KeyCode.None;
        // The first key in the list that went down during this frame is the answer.
        foreach (var key in _captureKeys)
            if (UnityEngine.Input.GetKeyDown(key)) { pressed = key; break; }
        if (pressed == KeyCode.None) return;

        var keyType = _captureType == typeof(KeyboardShortcut);
        // Backspace clears the binding: an empty shortcut for KeyboardShortcut, None for KeyCode.
        if (pressed == KeyCode.Backspace)
        {
            EndCapture(keyType ? KeyboardShortcut.Empty.Serialize() : KeyCode.None.ToString());
            return;
        }

        if (!keyType) { EndCapture(pressed.ToString()); return; }

        // Modifiers held at the moment of the press become part of the shortcut, for example Ctrl
        // held with F.
        var held = CaptureModifiers.Where(m => UnityEngine.Input.GetKey(m)).ToArray();
        EndCapture(new KeyboardShortcut(pressed, held).Serialize());
    }

    // The detail text for a row: title, description with its links, then the
    // default and the allowed values.
    private static AboutText AboutWithLinks(SettingRow row, string fallback,
        AcceptableValueBase accept, Mode mode, string tail)
    {
        var raw = AboutOf(row);
        var heading = "<color=#d9a441>" + TitleOf(row) + "</color>" + SectionOf(row) + "   ";
        var links = new List<AboutLink>();
        var body = heading + (string.IsNullOrEmpty(raw)
            ? Loc.T("panel_no_description")
            : LinkDescription(row, raw.Trim(), heading, links));

        body += "\n<color=#a99bb0>" + Loc.T("panel_about_default", ChoiceShown(row, fallback));
        if (Range(accept, out var low, out var high))
            body += "   " + Loc.T("panel_about_allowed", Loc.T("panel_range", Plain(low), Plain(high)));
        var choices = ListChoices(accept, row.Entry.SettingType);
        if (choices is { Length: > 0 })
            body += "   " + Loc.T("panel_about_allowed", string.Join(", ", choices.Select(c => ChoiceShown(row, c))));
        if (mode == Mode.ServerOnly)
            body += "   " + Loc.T("panel_about_server");

        return Wrap(body + "</color>" + tail, links);
    }

    /// <summary>
    /// Settings of this mod get their wording from SettingWords; those of other mods keep their raw
    /// key, description and values.
    /// </summary>
    private static string TitleOf(SettingRow row) =>
        row.Mod.Ours ? SettingWords.Title(row.Definition.Key) : row.Definition.Key;

    private static string AboutOf(SettingRow row)
    {
        var raw = row.Entry.Description?.Description ?? "";
        return row.Mod.Ours ? SettingWords.About(row.Definition.Key, raw) : raw;
    }

    private static string SectionOf(SettingRow row) =>
        row.Mod.Ours && !string.IsNullOrEmpty(row.Definition.Section)
            ? "  <color=#a99bb0>" + SettingWords.Section(row.Definition.Section) + "</color>"
            : "";

    private static string ChoiceShown(SettingRow row, string value) =>
        row.Mod.Ours ? SettingWords.Choice(value) : value;

    /// <summary>
    /// Host or server counts as admin. Next the Jotunn sync manager's admin flag is checked, then
    /// the game's own check; any exception along the way counts as not admin.
    /// </summary>
    internal static bool LocalAdmin()
    {
        if (ZNet.instance == null) return false;
        if (ZNet.instance.IsServer()) return true;
        try
        {
            if (Jotunn.Managers.SynchronizationManager.Instance != null
                && Jotunn.Managers.SynchronizationManager.Instance.PlayerIsAdmin) return true;
        }
        catch (Exception) { }
        try { return ZNet.instance.LocalPlayerIsAdminOrHost(); }
        catch (Exception) { return false; }
    }

    // The value as the config would print it, so a default can be shown and a choice
    // can be matched by its spelling.
    private static string Serialize(object value, Type type)
    {
        try { return TomlTypeConverter.ConvertToString(value, type); }
        catch (Exception) { return value != null ? value.ToString() : ""; }
    }

    /// <summary>
    /// Only AcceptableValueList&lt;T&gt; gives choices. Its values are read by reflection, because
    /// T is only known at runtime, and each is serialized with the setting's type so it is spelled
    /// like the pending value. Returns null for anything else or on failure.
    /// </summary>
    private static string[] ListChoices(AcceptableValueBase accept, Type type)
    {
        if (accept == null || !accept.GetType().IsGenericType
            || accept.GetType().GetGenericTypeDefinition() != typeof(AcceptableValueList<>)) return null;
        try
        {
            var values = accept.GetType().GetProperty("AcceptableValues")?.GetValue(accept, null) as Array;
            if (values == null) return null;
            var shown = new List<string>();
            foreach (var v in values)
                shown.Add(Serialize(v, type));
            return shown.ToArray();
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// True only for an AcceptableValueRange&lt;T&gt; whose bounds are both present and numeric.
    /// The bounds come back as objects for the caller to convert.
    /// </summary>
    private static bool Range(AcceptableValueBase accept, out object min, out object max)
    {
        min = null; max = null;
        if (accept == null || !accept.GetType().IsGenericType
            || accept.GetType().GetGenericTypeDefinition() != typeof(AcceptableValueRange<>)) return false;
        try
        {
            min = accept.GetType().GetProperty("MinValue")?.GetValue(accept, null);
            max = accept.GetType().GetProperty("MaxValue")?.GetValue(accept, null);
            return min != null && max != null && IsNumber(min.GetType());
        }
        catch (Exception) { return false; }
    }

    private static bool IsWhole(Type type) =>
        type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte)
        || type == typeof(sbyte) || type == typeof(uint) || type == typeof(ulong) || type == typeof(ushort);

    private static bool IsNumber(Type type) => IsWhole(type) || type == typeof(float) || type == typeof(double) || type == typeof(decimal);

    /// <summary>
    /// Whole types round to the nearest integer; the others keep up to three decimals with no
    /// trailing zeros.
    /// </summary>
    private static string Number(float value, Type type) =>
        IsWhole(type) ? Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture) : value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// For example 0.1f is widened to 0.100000001 and printed as "0.1", and 10 prints as "10". A
    /// value that does not convert falls back to its own text.
    /// </summary>
    private static string Plain(object value)
    {
        try { return Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("0.###", CultureInfo.InvariantCulture); }
        catch (Exception) { return value != null ? value.ToString() : ""; }
    }

    private static bool IsTrue(string value) => string.Equals((value ?? "").Trim(), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Nothing happens unless Allowed passes. The audit value is taken before the change so
    /// AuditLocal can record what it was. Settings of this mod go to SetHere and those of other
    /// mods to SetFor, and the returned message is shown before the list is rebuilt.
    /// </summary>
    private static void ApplyLocal(SettingRow row, string value)
    {
        if (!Allowed()) return;
        var audit = AuditValue(row.Mod.Ours ? OursWord : row.Mod.Guid, row.Definition.Section, row.Definition.Key);
        Say(row.Mod.Ours ? SetHere(row.Definition.Section, row.Definition.Key, value)
            : SetFor(row.Mod.Guid, row.Definition.Section, row.Definition.Key, value));
        AuditLocal(row, audit);
        RefreshSettings(true);
    }

    /// <summary>
    /// Needs a server peer and the routed RPC system. Secret rows, and values that look secret, are
    /// refused before anything is sent.
    /// </summary>
    private static void ApplyServer(SettingRow row, string value)
    {
        if (!Allowed()) return;

        var peer = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
        if (peer == null || ZRoutedRpc.instance == null)
        {
            Say(Loc.T("panel_no_server"));
            return;
        }

        if (row.Secret || HiddenValues.ValueLooksSecret(value))
        {
            Say(Loc.T("rest_admin_secret_refused", TitleOf(row)));
            return;
        }

        // The payload order is mod, section, key, value, with a null value sent as "". The message
        // afterwards only says it was sent, not that the server took it.
        var package = new ZPackage();
        package.Write(row.Mod.Ours ? OursWord : row.Mod.Guid);
        package.Write(row.Definition.Section);
        package.Write(row.Definition.Key);
        package.Write(value ?? "");
        ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, SetRpc, package);
        Say(Loc.T("panel_sent", TitleOf(row), ChoiceShown(row, value)));
    }

    /// <summary>
    /// Returns the message to show rather than throwing. Secrets marked by Plugin and unknown keys
    /// are refused before anything is written.
    /// </summary>
    internal static string SetHere(string section, string key, string value)
    {
        var settings = Plugin.Settings;
        if (settings == null) return Loc.T("panel_settings_not_ready");
        if (Plugin.IsSecret(section, key)) return Loc.T("panel_webhook_secret");

        var id = new ConfigDefinition(section, key);
        if (!settings.ContainsKey(id)) return Loc.T("panel_no_such_setting", key);

        var title = SettingWords.Title(key);
        var entry = Plugin.Settings[id];
        // The secret check is made before writing, so the reply can leave the value out.
        var secret = IsSecretSetting(true, id, entry) || HiddenValues.ValueLooksSecret(value);
        var before = entry.GetSerializedValue();

        // The same spelling a config written by hand takes, trimmed.
        entry.SetSerializedValue((value ?? "").Trim());
        // Saves by hand when the file does not save itself on set, or when the value came out
        // unchanged.
        if (!settings.SaveOnConfigSet || entry.GetSerializedValue() == before)
        {
            settings.Save();
            Plugin.SavedSettings();
        }

        var saved = entry.GetSerializedValue();
        var locked = LockKept(settings);

        // Refreshes what every client holds; only the server pushes.
        if (ZNet.instance != null && ZNet.instance.IsServer()) ConfigSync.PushToEveryone();

        if (secret) return Loc.T("rest_admin_secret_saved", title);

        // An unchanged value is reported as the failure it is, with what
        // was asked for and what is still there.
        if (saved == before && !string.Equals(saved, (value ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            return Loc.T("panel_would_not_take", title, SettingWords.Choice(value),
                SettingWords.Choice(saved));

        // The value is saved, but the lock file could not be written.
        if (!locked)
            return Loc.T("panel_saved_lock_failed", title, SettingWords.Choice(saved));

        // A saved value is not always the one in force; say so when it is not.
        return NotInForce(section + "/" + key, title, saved)
            ?? Loc.T("panel_is_now", title, SettingWords.Choice(saved));
    }

    // Without the settings lock the file is only followed; with it, it is written.
    private static bool LockKept(ConfigFile file)
    {
        if (Plugin.LockSettings == null || !Plugin.LockSettings.LocalValue)
        {
            SettingsLock.Follow(file);
            return true;
        }
        return SettingsLock.Write(file);
    }

    // Why a saved value does not take effect: another mod has taken the
    // setting over, or the server's value is the one in force. Null when the
    // saved value is the one that counts.
    internal static string NotInForce(string key, string title, string saved)
    {
        var aside = StepAside.AsideModFor(key);
        if (aside != null)
            return aside.Length > 0
                ? Loc.T("panel_saved_aside", title, SettingWords.Choice(saved), aside)
                : Loc.T("panel_saved_aside_unnamed", title, SettingWords.Choice(saved));

        string current = null;
        if (ConfigSync.IsOption(key) && ConfigSync.OptionsFollowServer)
            current = ConfigSync.OptionEffectiveValue(key);
        else if (ConfigSync.IsSynced(key) && ConfigSync.RemoteSession)
            current = ConfigSync.EffectiveValue(key);

        if (current == null || string.Equals(current, saved, StringComparison.OrdinalIgnoreCase))
            return null;
        return Loc.T("panel_saved_server_decides", title, SettingWords.Choice(saved),
            SettingWords.Choice(current));
    }
}
