/*
 * Opens, builds and closes the admin panel window on the game's custom GUI layer, and drives it
 * from a per-frame tick. Tick first runs any deferred action and any key capture, then handles the
 * open, search, cancel and close keys. Open builds the frame only once, and ShowTab clears and
 * rebuilds the body for the current tab on every switch. The static references to the frame and to
 * the current page's widgets are nulled by Close and ForgetPage, so no builder reaches a destroyed
 * object. The window size is stored in PlayerPrefs under a key that holds the player's name, and
 * it is read back when the frame is built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace MidgardPlus.Content;

// The panel's frame: opening on its key, the window with its top sections and their tabs, the
// size it keeps, the deferred refresh, the key capture poll, and the tabs the navigation names
// that had no builder of their own (Commands, Players, Guide, and the note for Items).
internal static partial class AdminPanel
{
    /// <summary>
    /// Toggles the panel. When it is closed, the key reopens the last tab shown; when it is open,
    /// the key closes it. Either way nothing happens while a text field has focus, and Tick
    /// null-checks both keys before reading them.
    /// </summary>
    internal static ConfigEntry<KeyboardShortcut> PanelKey;
    internal static ConfigEntry<KeyboardShortcut> SearchKey;

    /// <summary>
    /// Seconds that Later waits. Each call moves the deadline, so keystrokes 0.1 s apart run the
    /// action once, 0.3 s after the last one.
    /// </summary>
    private const float LaterDelay = 0.3f;
    /// <summary>
    /// Compared against _size, which is in canvas units and not screen pixels.
    /// </summary>
    private const float NarrowBelow = 960f;
    /// <summary>
    /// Length of the window in which Sure accepts the second press.
    /// </summary>
    private const float ConfirmSeconds = 4f;

    // The local player may use the admin tools: on the panel's list, and an admin or the host.
    internal static bool AdminAvailable => AdminLock.LocalAllowed() && LocalAdmin();

    /// <summary>
    /// Reads _size, which Grow and ResetSize keep current, so this follows live resizing.
    /// </summary>
    internal static bool Narrow => _size.x < NarrowBelow;

    /// <summary>
    /// Close nulls _panel as soon as it calls Destroy, so this turns false at once. The barracks,
    /// loadout and diplomacy windows are tracked by their own fields.
    /// </summary>
    internal static bool IsOpen() => _panel != null;

    /// <summary>The panel opened on the server's board (the leaderboard key).</summary>
    internal static void OpenBoard() => Open(Tab.Leaderboard);

    /// <summary>The panel's routed rpcs, registered with each session's routed rpc system.</summary>
    internal static void RegisterRpcs()
    {
        // Each name is bound to a handler that takes one ZPackage, so the sending side must use
        // the same name and package layout.
        ZRoutedRpc.instance.Register<ZPackage>(SetRpc, OnSetRequest);
        ZRoutedRpc.instance.Register<ZPackage>(OldSetRpc, OnOldSetRequest);
        ZRoutedRpc.instance.Register<ZPackage>(SetResultRpc, OnSetResult);
        ZRoutedRpc.instance.Register<ZPackage>(AuditRequestRpc, OnAuditRequest);
        ZRoutedRpc.instance.Register<ZPackage>(AuditResultRpc, OnAuditResult);
        ZRoutedRpc.instance.Register<ZPackage>(PresetRpc, OnPresetRequest);
        ZRoutedRpc.instance.Register<ZPackage>(AdminPlayers.RequestRpc, AdminPlayers.OnRequest);
        ZRoutedRpc.instance.Register<ZPackage>(AdminPlayers.ResultRpc, AdminPlayers.OnResult);
        Leaderboard.RegisterRpcs();
        CompanionBarracks.RegisterRpcs();
    }

    /// <summary>The panel's per-frame work, run from the plugin's tick list.</summary>
    internal static void Tick()
    {
        AdminTools.Tick();
        // The action is cleared before it runs, so a run that calls Later again keeps its new
        // action and does not wipe it.
        if (_later != null && Time.unscaledTime >= _laterAt)
        {
            var run = _later;
            _later = null;
            run();
        }
        // While a key is being captured, every other key test is skipped, so pressing the panel
        // key to bind it does not also close the panel.
        if (_captureDone != null || _captureCancel != null)
        {
            ListenForKey();
            return;
        }
        // With no local player, for example at the main menu, or on a headless instance, an open
        // panel is closed so it does not outlive the world.
        if (GUIManager.IsHeadless() || Player.m_localPlayer == null)
        {
            if (_panel != null) Close();
            return;
        }
        bool typing = Typing();
        // The diplomacy window takes Cancel before the panel does, so one press closes only that
        // window.
        if (_diplo != null && !typing && ControllerUi.CancelPressed())
        {
            CloseDiplomacy();
            return;
        }
        if (_panel == null)
        {
            // _tab survives Close, so the panel key reopens the tab that was last shown. The
            // search key instead sets _paletteFocus, which BuildCommands consumes.
            if (!typing && PanelKey != null && PanelKey.Value.IsDown()) Open(_tab);
            else if (!typing && SearchKey != null && SearchKey.Value.IsDown())
            {
                _paletteFocus = true;
                Open(Tab.Commands);
            }
            return;
        }
        // While a picker is open, Cancel does not close the panel.
        if (!typing && ((PanelKey != null && PanelKey.Value.IsDown()) || (_picker == null && ControllerUi.CancelPressed())))
        {
            Close();
            return;
        }
        // A pending focus target is handed to ControllerUi once and then dropped.
        if (_focusWanted != null)
        {
            ControllerUi.Focus(_focusWanted);
            _focusWanted = null;
        }
    }

    // Anyone may open the panel unless "Admin panel Steam IDs" is filled in; then only those listed.
    internal static bool Allowed()
    {
        // A refusal also tells the player why, through Say.
        if (AdminLock.LocalAllowed()) return true;
        Say(AdminLock.Locked);
        return false;
    }

    // Game input is held while any of the panel's windows is open, and given back with the last.
    internal static void Hold()
    {
        // _holding remembers the last value sent to BlockInput, so the call happens only when the
        // answer changes. Every window's open and close can call this without unbalancing it.
        bool want = _panel != null || _barr != null || _lout != null || _diplo != null;
        if (want == _holding) return;
        _holding = want;
        GUIManager.BlockInput(want);
    }

    internal static bool Typing()
    {
        // The barracks rename field is checked on its own because it is not under _panel. Only
        // active input fields under the panel are found and counted.
        if (_barrRename != null && _barrRename.isFocused) return true;
        return _panel != null && _panel.GetComponentsInChildren<InputField>().Any(f => f.isFocused);
    }

    // Runs once the typing stops for a moment; a newer call replaces the one waiting.
    internal static void Later(Action action)
    {
        // An earlier action that has not run yet is dropped.
        _later = action;
        _laterAt = Time.unscaledTime + LaterDelay;
    }

    private static void Open(Tab tab)
    {
        // Without a front GUI canvas, nothing is built and _tab stays unchanged.
        if (GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null) return;
        _tab = tab;
        // A tab switch reuses the existing frame, and ShowTab rebuilds only the body.
        if (_panel == null) BuildFrame();
        ShowTab();
    }

    internal static void Close()
    {
        // A capture still running is ended with null, as a cancel, before the panel goes away.
        if (_captureDone != null || _captureCancel != null) EndCapture(null);
        ClosePicker();
        // Destroy happens at the end of the frame, so the references are nulled now so the rest of
        // this frame already sees the panel as closed.
        if (_panel != null) UnityEngine.Object.Destroy(_panel);
        _panel = null;
        _body = null;
        _status = null;
        ForgetPage();
        _navButtons = null;
        _leafButtons = null;
        _leafRow = null;
        // Called after _panel is nulled, so input is given back unless another of the panel's
        // windows is still open.
        Hold();
    }

    private static void BuildFrame()
    {
        // LoadSize runs before sizeDelta is set, so a saved size is used for the new window.
        var parent = (RectTransform)GUIManager.CustomGUIFront.transform;
        LoadSize();
        var root = NewRect("MidgardPlusAdmin", parent);
        // With centre anchors and pivot, _position is an offset from the canvas centre. Because it
        // is static, the window reopens where it was last left.
        root.anchorMin = new Vector2(0.5f, 0.5f);
        root.anchorMax = new Vector2(0.5f, 0.5f);
        root.pivot = new Vector2(0.5f, 0.5f);
        root.sizeDelta = _size;
        root.anchoredPosition = _position;
        _panel = root.gameObject;
        Fill(_panel, Round, PanelColor);
        var border = NewRect("Border", root);
        Stretch(border, 0f, 0f, 0f, 0f);
        // The border is stretched over the whole window and drawn above the fill. With raycasts
        // off, it does not swallow clicks meant for the widgets under it.
        Fill(border.gameObject, RingSprite, Edge).raycastTarget = false;

        // The top bar carries the title and the four sections; dragging it moves the window.
        var top = NewRect("Top", root);
        // The top bar runs from 52 to 8 units below the top edge, so it is 44 tall and inset 12 on
        // each side.
        Place(top, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(12f, -52f), new Vector2(-12f, -8f));
        Fill(top.gameObject, Round, Top);
        // Dragging the bar moves root, which is the whole window, not just the bar.
        top.gameObject.AddComponent<Drag>().Target = root;
        var bar = top.gameObject.AddComponent<HorizontalLayoutGroup>();
        bar.padding = new RectOffset(12, 6, 4, 4);
        bar.spacing = 8f;
        bar.childControlWidth = true;
        bar.childControlHeight = true;
        bar.childForceExpandWidth = false;
        bar.childForceExpandHeight = true;
        bar.childAlignment = TextAnchor.MiddleLeft;
        Sized(Label(top, "MidgardPlus", 24, Gold, TextAnchor.MiddleLeft, true), 180f, -1f, 0f);
        _navButtons = new Button[NavOrder.Length];
        for (int i = 0; i < NavOrder.Length; i++)
        {
            var nav = NavOrder[i];
            // nav is a local inside the loop, so each lambda keeps its own section. Each button
            // opens the first tab listed for that section, and its label key is "panel_nav_" plus
            // the lowercased section name.
            _navButtons[i] = MakeButton(top, Loc.T("panel_nav_" + nav.ToString().ToLowerInvariant()), false, () => Open(NavLeaves[nav][0]));
            Sized(_navButtons[i], 150f, -1f, 0f);
            Squeeze(_navButtons[i], 96f);
        }
        Spacer(top);
        Sized(MakeButton(top, Loc.T("panel_close"), false, Close), 90f, -1f, 0f);

        _leafRow = NewRect("Tabs", root);
        // The tab row spans 96 to 58 units below the top, so it is 38 tall and sits 6 under the
        // top bar.
        Place(_leafRow, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(12f, -96f), new Vector2(-12f, -58f));
        var leaves = _leafRow.gameObject.AddComponent<HorizontalLayoutGroup>();
        leaves.spacing = 6f;
        leaves.childControlWidth = true;
        leaves.childControlHeight = true;
        leaves.childForceExpandWidth = false;
        leaves.childForceExpandHeight = true;
        leaves.childAlignment = TextAnchor.MiddleLeft;

        _body = NewRect("Body", root);
        // The body fills the space between the status line, 36 units from the bottom, and the tab
        // row, 104 units from the top.
        Place(_body, Vector2.zero, Vector2.one, new Vector2(16f, 36f), new Vector2(-16f, -104f));

        _status = Label(root, "", 14, Muted);
        // The status line is 26 units tall along the bottom and stops 40 short of the right edge,
        // leaving room for the grip.
        Place(_status.rectTransform, Vector2.zero, new Vector2(1f, 0f), new Vector2(16f, 6f), new Vector2(-40f, 32f));

        var grip = NewRect("Grip", root);
        // The grip is 24 by 24, pivoted on its bottom-right corner and inset 4 from the window's
        // corner.
        Anchor(grip, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-4f, 4f), new Vector2(24f, 24f));
        var gripImage = Fill(grip.gameObject, Grip, new Color(Gold.r, Gold.g, Gold.b, 0.55f));
        var resize = grip.gameObject.AddComponent<Resize>();
        resize.Target = root;
        resize.Grip = gripImage;

        // The callback stores each new position in _position, so the window reopens where it was
        // moved.
        PanelScale.Attach(root, _size, 0.5f, moved => _position = moved);
        Hold();
    }

    // The page's own parts, made anew by each page that shows them.
    private static void ForgetPage()
    {
        // Every page builder sets the fields it uses. Nulling them all means no field from the
        // previous page still points into the cleared body.
        _content = null;
        _modList = null;
        _entryList = null;
        _entryScroll = null;
        _chipRow = null;
        _describeBox = null;
        _weatherButton = null;
        _pickedText = null;
        _amount = null;
        _level = null;
    }

    internal static void ShowTab()
    {
        // Does nothing until BuildFrame has run.
        if (_panel == null || _body == null) return;
        ClosePicker();
        if (_captureDone != null || _captureCancel != null) EndCapture(null);
        // The body is cleared and the page fields are forgotten together, so nothing keeps a
        // reference to a destroyed child.
        Clear(_body);
        ForgetPage();
        // The navigation is repainted before the lock check, so even a refused player sees which
        // section is lit.
        PaintNav();

        // Players not on "Admin panel Steam IDs" see why, where the tabs would be.
        if (!AdminLock.LocalAllowed())
        {
            _content = FullScroll();
            Note(_content, AdminLock.Locked);
            // The player's own id is shown, when one is known, so it can be added to the list.
            string mine = AdminLock.LocalIdText();
            if (mine.Length > 0) Note(_content, Loc.T("tabs_your_id", mine));
            Refresh();
            return;
        }

        // A tab with no case here leaves the body empty, but Refresh still runs.
        switch (_tab)
        {
            case Tab.Guide: BuildGuide(); break;
            case Tab.Leaderboard: BuildLeaderboard(); break;
            case Tab.Factions: BuildFactions(); break;
            case Tab.Supporters:
                _content = FullScroll();
                FillSupporters(GUIManager.Instance);
                break;
            case Tab.Settings: BuildSettings(GUIManager.Instance); break;
            case Tab.Presets: BuildPresets(); break;
            case Tab.Mods:
                _content = FullScroll();
                FillMods(GUIManager.Instance);
                break;
            case Tab.Audit: BuildAudit(); break;
            case Tab.Commands: BuildCommands(); break;
            case Tab.Items:
                _content = FullScroll();
                Note(_content, Loc.T("panel_items_in_creatures"));
                break;
            case Tab.Creatures: BuildCreatures(GUIManager.Instance); break;
            case Tab.Players: BuildPlayers(); break;
        }
        Refresh();
    }

    // The section of the tab shown lights up, and the row below lists that section's tabs.
    private static void PaintNav()
    {
        // The section is the first one in NavOrder whose tab list contains _tab.
        var section = NavOrder.FirstOrDefault(n => NavLeaves[n].Contains(_tab));
        if (_navButtons != null)
            for (int i = 0; i < _navButtons.Length; i++) SetActive(_navButtons[i], NavOrder[i] == section);
        if (_leafRow == null) return;
        Clear(_leafRow);
        var tabs = NavLeaves[section];
        // _leafTabs and _leafButtons are parallel arrays, so index i in one matches index i in the
        // other.
        _leafTabs = tabs;
        _leafButtons = new Button[tabs.Length];
        for (int i = 0; i < tabs.Length; i++)
        {
            var tab = tabs[i];
            // tab is a per-iteration local, so each button opens its own tab. The button is drawn
            // active when its tab is the current one.
            _leafButtons[i] = MakeButton(_leafRow, Loc.T("panel_tab_" + tab.ToString().ToLowerInvariant()), tab == _tab, () => Open(tab), true);
            Sized(_leafButtons[i], 140f, -1f, 0f);
        }
    }

    internal static RectTransform FullScroll()
    {
        // _scroller remembers only scrolls made here. Pages that call MakeScroll themselves do not
        // set it.
        var content = MakeScroll(_body, out var scroll);
        Stretch((RectTransform)scroll.transform, 0f, 0f, 0f, 0f);
        _scroller = scroll;
        return content;
    }

    // ---- size ----------------------------------------------------------------------------

    private static string SizeKey => SizePrefix + (_sizeOwner ??= Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "");

    private static void LoadSize()
    {
        // The value is stored as "width,height", for example "1200,800". An empty value, one with
        // the wrong number of parts, or one that does not parse leaves _size as it was; a value
        // that parses is raised to the minimums.
        string saved = PlayerPrefs.GetString(SizeKey, "");
        var parts = saved.Split(',');
        if (parts.Length == 2
            && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float w)
            && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float h))
        {
            _size = new Vector2(Mathf.Max(MinWidth, w), Mathf.Max(MinHeight, h));
        }
    }

    // A drag on the grip: the delta is in screen pixels, the size in canvas units.
    private static void Grow(RectTransform target, Vector2 delta)
    {
        if (target == null) return;
        var canvas = target.GetComponentInParent<Canvas>();
        // With scaleFactor 2, dragging 100 px right and 50 px down gives delta (100, -50). Width
        // then grows by 50 units and height by 25, because screen y rises upward while dragging
        // down should make the window taller.
        float scale = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
        _size = new Vector2(Mathf.Max(MinWidth, _size.x + delta.x / scale), Mathf.Max(MinHeight, _size.y - delta.y / scale));
        target.sizeDelta = _size;
    }

    // The end of a resize: kept for next time, and the tab rebuilt for its new width.
    private static void Settle()
    {
        // Saved rounded to whole units in invariant culture, so LoadSize parses it under any
        // locale. For example, 1203.6 by 800.2 is written as "1204,800".
        PlayerPrefs.SetString(SizeKey, _size.x.ToString("0", CultureInfo.InvariantCulture) + "," + _size.y.ToString("0", CultureInfo.InvariantCulture));
        PlayerPrefs.Save();
        if (_panel != null)
        {
            // The window is pulled back inside the screen, then the tab is rebuilt, since page
            // layouts can depend on Narrow.
            KeepOnScreen((RectTransform)_panel.transform);
            ShowTab();
        }
    }

    private static void ResetSize()
    {
        // Goes through Settle, so the default size is also saved and the window is redrawn.
        _size = new Vector2(Width, Height);
        if (_panel != null) ((RectTransform)_panel.transform).sizeDelta = _size;
        Settle();
    }

    private static void KeepOnScreen(RectTransform target) => PanelScale.KeepOnScreen(target);

    // ---- commands ----------------------------------------------------------------------------

    private static void BuildCommands()
    {
        var bar = TopBar(38f);
        var line = CreateInputField(bar, Loc.T("panel_command_hint"), InputField.ContentType.Standard, _commandLine);
        Sized(line, 0f, 38f, 1f);
        // Every keystroke stores the text and schedules one redraw of the list 0.3 s later, so
        // fast typing redraws only once.
        line.onValueChanged.AddListener(value =>
        {
            _commandLine = value ?? "";
            Later(FillCommandList);
        });
        // Focus is taken only when the search key opened this tab. The flag is cleared, so a later
        // visit does not grab focus.
        if (_paletteFocus) line.ActivateInputField();
        _paletteFocus = false;
        // onEndEdit also fires when the field merely loses focus. The Return test makes only Enter
        // run the line.
        line.onEndEdit.AddListener(value => { if (!string.IsNullOrWhiteSpace(value) && UnityEngine.Input.GetKeyDown(KeyCode.Return)) Run(value.Trim()); });
        _commandField = line;
        Sized(MakeButton(bar, Loc.T("panel_run"), true, () =>
        {
            if (!string.IsNullOrWhiteSpace(_commandLine)) Run(_commandLine.Trim());
        }), 110f, 38f, 0f);

        _content = MakeScroll(_body, out var scroll);
        // The scroll fills the body except the top 48 units, which are the 38-unit bar plus a gap.
        Place((RectTransform)scroll.transform, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(0f, -48f));
        FillCommandList();
    }

    // Each group's buttons four across, the typed verbs the group also takes, and the weather row
    // under the time group.
    internal static void FillCommandList()
    {
        // This also runs later through Later. If the panel has closed or the tab has changed by
        // then, _content or _tab no longer match and nothing is drawn.
        if (_content == null || _tab != Tab.Commands) return;
        Clear(_content);
        FillPalette();
        foreach (var group in Groups)
        {
            Header(_content, Loc.T(group.Key));
            CommandGrid(group.Value);
            if (GroupVerbs.TryGetValue(group.Key, out var verbs))
                Note(_content, Loc.T("panel_typed_verbs", string.Join(", ", verbs)));
            // Only the time group gets the weather row. The MidgardPlus group lists its typed
            // verbs from OursTyped rather than from GroupVerbs.
            if (group.Key == "panel_group_time") WeatherRow(_content);
            if (group.Key == "panel_group_midgardplus")
                Note(_content, Loc.T("panel_typed_verbs", string.Join(", ", OursTyped.Select(c => c.Text.Trim()))));
        }
    }

    // Command buttons four across, the last row filled out with spacers.
    private static void CommandGrid(IList<Command> commands)
    {
        RectTransform row = null;
        for (int i = 0; i < commands.Count; i++)
        {
            // A new row starts at indexes 0, 4, 8 and so on.
            if (i % 4 == 0) row = Row(_content, 40f);
            CommandButton(row, commands[i]);
        }
        // For 6 commands, i starts at 6 % 4 = 2 and adds spacers at 2 and 3, completing the row to
        // four. For 8 commands, i starts at 0 and no spacer is added. An empty group makes no row
        // and no spacer.
        for (int i = commands.Count % 4; i > 0 && i < 4; i++) Spacer(row);
    }

    // "midgardplus <verb> ..." lines: the verbs this mod takes. "legend" has its handler; the other
    // handlers are not part of this build, so a known verb is named as such and an unknown one is refused.
    internal static void RunOurs(string text)
    {
        // Words are split on spaces, with empty entries dropped, and the second word is the verb.
        // "midgardplus Legend Bob" gives "legend"; a line with only one word gives "".
        var words = (text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var verb = words.Length > 1 ? words[1].ToLowerInvariant() : "";
        // An unknown or empty verb is refused, and the known verbs are listed.
        if (Array.IndexOf(OursWords, verb) < 0)
        {
            Say(Loc.T("panel_ours_unknown", verb, string.Join(", ", OursWords)));
            return;
        }
        if (verb == LegendCommand.Verb)
        {
            var said = LegendCommand.Run(text);
            Say(said);
            // The line and its reply are recorded through AdminTools.
            AdminTools.Record(text.Trim(), said);
            return;
        }
        Say(Loc.T("panel_ours_missing", text.Trim()));
        AdminTools.Record(text.Trim(), "not in this build");
    }

    // The legend sends go to one player: a picker of the players here, then the line with the name.
    internal static void PickLegend(RectTransform parent, string run)
    {
        var names = new List<string>();
        // The local player comes first, then every named peer. The name "server" and any duplicate
        // are skipped.
        if (Player.m_localPlayer != null) names.Add(Player.m_localPlayer.GetPlayerName());
        if (ZNet.instance != null)
            foreach (var peer in ZNet.instance.GetPeers())
                if (!string.IsNullOrEmpty(peer.m_playerName) && peer.m_playerName != "server" && !names.Contains(peer.m_playerName))
                    names.Add(peer.m_playerName);
        if (names.Count == 0) { Say(Loc.T("panel_nobody_here")); return; }
        // The chosen name is appended after a space, and the full line is run.
        ShowPicker(parent, names, null, name => Run(run + " " + name));
    }

    // ---- players ------------------------------------------------------------------------------

    private static void BuildPlayers()
    {
        var bar = TopBar(38f);
        // The field's text is kept in _newAdmin, so it survives tab rebuilds.
        var id = CreateInputField(bar, Loc.T("tabs_id_hint"), InputField.ContentType.Standard, _newAdmin);
        Sized(id, 0f, 38f, 1f);
        id.onValueChanged.AddListener(value => _newAdmin = value ?? "");
        Sized(MakeButton(bar, Loc.T("tabs_make_admin"), false, () => AskPlayers("admin", _newAdmin)), 140f, 38f, 0f);
        // Banning from the top bar needs a second press, keyed on "ban " plus the typed text.
        Sized(MakeButton(bar, Loc.T("tabs_ban"), false, () => { if (Sure("ban " + _newAdmin)) AskPlayers("ban", _newAdmin); }), 110f, 38f, 0f);
        Sized(MakeButton(bar, Loc.T("panel_refresh"), false, () => AskPlayers("list", "")), 110f, 38f, 0f);

        _content = MakeScroll(_body, out var scroll);
        Place((RectTransform)scroll.transform, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(0f, -48f));
        // The player list is requested as soon as the tab is built.
        AskPlayers("list", "");
    }

    private static void AskPlayers(string action, string target)
    {
        // A refused player is told why by Allowed, and nothing is sent.
        if (!Allowed()) return;
        // While _playersAsked is set and no lists have arrived, FillPlayers shows the asking note
        // instead of the admins-only note.
        _playersAsked = true;
        FillPlayers();
        AdminPlayers.Ask(action, (target ?? "").Trim());
    }

    // Kick, ban and taking someone off the admin list take a second press within four seconds.
    private static bool Sure(string what)
    {
        // The key is the action plus its target. Kick on A followed by kick on B within four
        // seconds does not confirm B; it starts B's own window. A second press after the window
        // also starts over.
        if (_confirm == what && Time.unscaledTime < _confirmUntil)
        {
            _confirm = null;
            return true;
        }
        _confirm = what;
        _confirmUntil = Time.unscaledTime + ConfirmSeconds;
        Say(Loc.T("tabs_press_again"));
        return false;
    }

    // The server's answer (or the host's own): the notice is said, and the lists redrawn.
    internal static void PlayersArrived(string notice, bool local)
    {
        // Clears the waiting flag, so a missing answer is no longer shown as being asked for.
        _playersAsked = false;
        if (!string.IsNullOrEmpty(notice)) Say(notice);
        FillPlayers();
    }

    private static void FillPlayers()
    {
        // The answer may arrive after the panel closed or the tab changed; then nothing is drawn.
        if (_panel == null || _content == null || _tab != Tab.Players) return;
        Clear(_content);
        var lists = AdminPlayers.Current;
        // The lists stay null until an answer arrives.
        if (lists == null)
        {
            Note(_content, Loc.T(_playersAsked ? "tabs_asking" : "tabs_only_admins"));
            return;
        }
        Header(_content, Loc.T("tabs_online", lists.Online.Count));
        if (lists.Online.Count == 0) Note(_content, Loc.T("tabs_nobody_online"));
        foreach (var person in lists.Online)
        {
            var row = CardRow(_content, 44f);
            // Names and ids go through AuditNoTags before the colour tags are added, so only the
            // panel's own tags take effect.
            string tags = (person.Admin ? "  <color=#d9a441>" + Loc.T("tabs_tag_admin") + "</color>" : "")
                + (person.You ? "  <color=#a99bb0>" + Loc.T("tabs_tag_you") + "</color>" : "");
            LabelCell(row, AuditNoTags(person.Name) + tags + "\n<size=13><color=#a99bb0>" + AuditNoTags(person.Id) + "</color></size>");
            // target is a per-row local, so each row's buttons act on their own player.
            string target = person.Id;
            // The player's own row shows no buttons.
            if (person.You) continue;
            FixedButton(row, Loc.T(person.Admin ? "tabs_unadmin" : "tabs_make_admin"), 130f, false, () =>
            {
                if (!person.Admin) AskPlayers("admin", target);
                else if (Sure("unadmin " + target)) AskPlayers("unadmin", target);
            });
            FixedButton(row, Loc.T("tabs_kick"), 90f, false, () => { if (Sure("kick " + target)) AskPlayers("kick", target); });
            FixedButton(row, Loc.T("tabs_ban"), 90f, false, () => { if (Sure("ban " + target)) AskPlayers("ban", target); });
        }
        Header(_content, Loc.T("tabs_admins", lists.Admins.Count));
        foreach (string admin in lists.Admins)
        {
            var row = CardRow(_content, 36f);
            LabelCell(row, AuditNoTags(admin));
            string target = admin;
            FixedButton(row, Loc.T("tabs_unadmin"), 130f, false, () => { if (Sure("unadmin " + target)) AskPlayers("unadmin", target); });
        }
        Header(_content, Loc.T("tabs_banned", lists.Banned.Count));
        foreach (string banned in lists.Banned)
        {
            var row = CardRow(_content, 36f);
            LabelCell(row, AuditNoTags(banned));
            string target = banned;
            FixedButton(row, Loc.T("tabs_unban"), 110f, false, () => AskPlayers("unban", target));
        }
    }

    // ---- guide ----------------------------------------------------------------------------------

    private static void BuildGuide()
    {
        var bar = TopBar(38f);
        // Each page button sets the page and rebuilds the whole tab.
        Sized(MakeButton(bar, Loc.T("hb_page_player"), _guidePage == GuidePage.Player, () => { _guidePage = GuidePage.Player; ShowTab(); }), 180f, 38f, 0f);
        Sized(MakeButton(bar, Loc.T("hb_page_admin"), _guidePage == GuidePage.Admin, () => { _guidePage = GuidePage.Admin; ShowTab(); }), 180f, 38f, 0f);
        _content = MakeScroll(_body, out var scroll);
        Place((RectTransform)scroll.transform, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(0f, -48f));
        // Only the player page opens with this card.
        if (_guidePage == GuidePage.Player) VetrCard(_content);
        // Each page key's text is its title, a line break, then its body.
        foreach (string key in _guidePage == GuidePage.Player ? PlayerGuide : AdminGuide)
        {
            string text = Loc.T(key);
            // The text is split at its first newline. "Title\nBody" gives title "Title" and body
            // "Body"; text with no newline becomes the title with an empty body.
            int cut = text.IndexOf('\n');
            GuideCard(_content, cut < 0 ? text : text.Substring(0, cut), cut < 0 ? "" : text.Substring(cut + 1));
        }
        // A closing card lists each SoonLines key's text as a dotted line.
        GuideCard(_content, Loc.T("hb_soon_title"), string.Join("\n", SoonLines.Select(k => "· " + Loc.T(k))));
    }

    // ---- item and prefab origins ----------------------------------------------------------------

    // Every item the game knows, with its origin; rebuilt when the item database changes.
    private static List<ItemInfo> Items()
    {
        var db = ObjectDB.instance;
        // With no database, an empty list is returned and nothing is cached.
        if (db == null || db.m_items == null) return new List<ItemInfo>();
        // The cached list is reused while the database is the same instance with the same item
        // count.
        if (_items != null && _itemsFrom == db && _itemsCount == db.m_items.Count) return _items;
        var built = new List<ItemInfo>();
        foreach (var prefab in db.m_items)
        {
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
            var shared = drop.m_itemData.m_shared;
            // A "MP_" prefix means MidgardPlus. If the vanilla set was never filled, every other
            // item counts as Vanilla; otherwise only the names in the set do, and the rest count
            // as other mods.
            string origin = prefab.name.StartsWith("MP_", StringComparison.Ordinal) ? "MidgardPlus"
                : VanillaItems.Count == 0 || VanillaItems.Contains(prefab.name) ? "Vanilla" : OtherMods;
            // A name that comes back empty or still starts with "$" is shown as the prefab name.
            string name = Localization.instance != null ? Localization.instance.Localize(shared.m_name ?? "") : shared.m_name;
            built.Add(new ItemInfo
            {
                Prefab = prefab.name,
                Name = string.IsNullOrEmpty(name) || name.StartsWith("$", StringComparison.Ordinal) ? prefab.name : name,
                Origin = origin,
                Type = shared.m_itemType.ToString(),
                Item = prefab,
                Shared = shared,
            });
        }
        _items = built;
        _itemsFrom = db;
        _itemsCount = db.m_items.Count;
        return _items;
    }

    // The game's own items, taken before any mod adds to the database.
    internal static void RememberVanilla(ObjectDB db)
    {
        // Only the first call with items fills the set; once it holds names, later calls return at
        // once.
        if (db == null || db.m_items == null || VanillaItems.Count > 0) return;
        foreach (var prefab in db.m_items)
            if (prefab != null) VanillaItems.Add(prefab.name);
    }

    // The game's own prefabs, taken before any mod adds to the scene; a new scene is a new world,
    // so the spawner's index and icons are forgotten.
    internal static void RememberVanillaPrefabs(ZNetScene scene)
    {
        // Icons are forgotten on every call, even when the prefab set is already filled.
        ForgetIcons();
        CreatureIcons.Clear();
        if (scene == null || scene.m_prefabs == null || VanillaPrefabs.Count > 0) return;
        foreach (var prefab in scene.m_prefabs)
            if (prefab != null) VanillaPrefabs.Add(prefab.name);
    }

    // A creature's face is its trophy's icon, when the game has a trophy named for it.
    internal static Sprite TrophyIcon(GameObject prefab)
    {
        if (prefab == null) return null;
        // A null result is cached too, so a creature with no trophy is not looked up again.
        if (CreatureIcons.TryGetValue(prefab.name, out var known)) return known;
        Sprite icon = null;
        // For a prefab named "Boar", the lookup is "TrophyBoar". The first icon of that item
        // becomes the face.
        var trophy = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Trophy" + prefab.name) : null;
        var drop = trophy != null ? trophy.GetComponent<ItemDrop>() : null;
        var icons = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null ? drop.m_itemData.m_shared.m_icons : null;
        if (icons != null && icons.Length > 0) icon = icons[0];
        CreatureIcons[prefab.name] = icon;
        return icon;
    }

    internal static string FilterName(string filter)
    {
        switch (filter)
        {
            case AllOrigins: return Loc.T("admin_origin_all");
            case "Vanilla": return Loc.T("admin_origin_vanilla");
            case OtherMods: return Loc.T("admin_origin_other");
            // Any other filter, such as a mod's name, is shown as it is, and null is shown as "".
            default: return filter ?? "";
        }
    }

    /// <summary>
    /// The text is trimmed and parsed in invariant culture. " 12 " gives 12; null, "" or "x" gives
    /// fallback.
    /// </summary>
    internal static int ParseInt(string text, int fallback) =>
        int.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : fallback;

    // ---- the loadout window ------------------------------------------------------------------------

    // What the companion wears and what the player carries that would fit him, a page at a time.
    internal static void FillLoadout()
    {
        if (_lout == null || _loutContent == null) return;
        // The snapshot is kept so LoadoutTick can tell when a redraw is needed.
        _loutSign = LoadoutSign();
        Clear(_loutContent);
        // A body that is not a Humanoid shows no worn items.
        var body = _loutBody as Humanoid;
        if (_loutTitle != null) _loutTitle.text = Loc.T("lout_title", _loutBody != null ? Shown(_loutBody.m_name) : "");
        var worn = new List<ItemDrop.ItemData>();
        if (body != null && body.GetInventory() != null)
            worn.AddRange(body.GetInventory().GetAllItems().Where(i => i != null && i.m_shared != null && i.m_equipped));
        var fits = new List<ItemDrop.ItemData>();
        var inventory = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
        if (inventory != null) fits.AddRange(inventory.GetAllItems().Where(CompanionLoadout.Fits));

        var sides = Side(_loutContent);
        var left = Column(sides, LoutWidth / 2f - 30f);
        Header(left, Loc.T("lout_worn"));
        if (worn.Count == 0) Note(left, Loc.T("lout_nothing_worn"));
        foreach (var item in worn) LoadoutLine(left, item, CompanionGear.IsGiven(item) ? Loc.T("lout_hover_given") : "");
        var right = Column(sides, -1f);
        Header(right, Loc.T("lout_carried"));
        // This is a rounded-up division. With 13 fitting items and 6 per page, (13 + 5) / 6 = 3
        // pages; with none, there is still 1 page.
        int pages = Mathf.Max(1, (fits.Count + LoutPerPage - 1) / LoutPerPage);
        // The arrows change _loutPage without limits, and the list can shrink, so the clamp keeps
        // the page in range.
        _loutPage = Mathf.Clamp(_loutPage, 0, pages - 1);
        if (fits.Count == 0) Note(right, Loc.T("lout_nothing_fits"));
        foreach (var item in fits.Skip(_loutPage * LoutPerPage).Take(LoutPerPage)) LoadoutLine(right, item, "");
        if (pages > 1)
        {
            var turn = Row(right, 32f);
            SmallButton(turn, "<", 60f, false, delegate { _loutPage--; FillLoadout(); });
            Sized(Label(turn, Loc.T("lout_page", _loutPage + 1, pages), 14, Muted, TextAnchor.MiddleCenter), 0f, -1f, 1f);
            SmallButton(turn, ">", 60f, false, delegate { _loutPage++; FillLoadout(); });
        }
    }

    private static void LoadoutLine(Transform parent, ItemDrop.ItemData item, string note)
    {
        var row = CardRow(parent, 40f);
        ItemIcon(row, item, 32f);
        // A non-empty note is appended in muted colour after the item's name.
        Sized(Label(row, ItemName(item) + (note.Length > 0 ? "  <color=#a99bb0>" + note + "</color>" : ""), 15, TextColor), 0f, -1f, 1f);
    }

    // The window closes when he or the player is gone, dead or too far, on Cancel, and is redrawn
    // whenever what it shows could have changed.
    internal static void LoadoutTick()
    {
        if (_lout == null) return;
        var me = Player.m_localPlayer;
        // Closing on distance uses LoutReach, measured from the player to the companion.
        if (me == null || me.IsDead() || _loutBody == null || _loutBody.IsDead()
            || Vector3.Distance(me.transform.position, _loutBody.transform.position) > LoutReach)
        {
            CloseLoadout(false);
            return;
        }
        if (ControllerUi.CancelPressed() && !Typing())
        {
            CloseLoadout(_loutHouse != null);
            return;
        }
        // Once a second, ownership of the companion's ZNetView is claimed when it is valid and not
        // already owned here.
        if (Time.unscaledTime >= _loutClaimAt)
        {
            _loutClaimAt = Time.unscaledTime + 1f;
            var nv = _loutBody.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();
        }
        if (Time.unscaledTime >= _loutCheckAt)
        {
            // Every half second the sign is compared, and the window is redrawn only when it
            // changed.
            _loutCheckAt = Time.unscaledTime + 0.5f;
            if (LoadoutSign() != _loutSign) FillLoadout();
        }
    }
}
