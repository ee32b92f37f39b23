/*
 * Builds and runs two in-game windows: a barracks roster of the player's companions around a
 * barracks piece, and a loadout panel for one companion. OpenBarracks builds the roster shell, and
 * BarracksTick asks CompanionBarracks for the company on a timer kept in _barrAskAt.
 * BarracksArrived stores each listing and redraws through FillBarracks, which rebuilds the rows
 * and rebuilds the detail area through FillDetail only when the picked row's key has changed.
 * Orders go through Order, which also shortens the ask timer. Opening either window closes the
 * other first, and closing one nulls its shared static references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MidgardPlus.Content;

internal static partial class AdminPanel
{
    #region Building blocks

    // A left-aligned column, every card stretched to its width.
    private static RectTransform Column(Transform parent, float width)
    {
        // The group controls each child's width and height and forces the width to expand but not
        // the height, so cards run the full width of the column and keep their own height.
        RectTransform t = NewRect("Column", parent);
        VerticalLayoutGroup v = t.gameObject.AddComponent<VerticalLayoutGroup>();
        v.spacing = 6f;
        v.childControlWidth = true;
        v.childControlHeight = true;
        v.childForceExpandWidth = true;
        v.childForceExpandHeight = false;
        LayoutElement e = t.gameObject.AddComponent<LayoutElement>();
        // A positive width pins the column, with preferred and minimum width equal and no flex.
        // Zero or less lets it take spare width instead, as the detail area and loadout content do
        // when they pass -1.
        if (width > 0f)
        {
            e.preferredWidth = width;
            e.minWidth = width;
            e.flexibleWidth = 0f;
        }
        else
        {
            e.flexibleWidth = 1f;
        }
        return t;
    }

    // The two ranks side by side on the loadout page. Content would size it to nothing, so
    // the stretch has to be asked for, the header way.
    private static RectTransform Side(Transform parent)
    {
        RectTransform t = NewRect("Sides", parent);
        HorizontalLayoutGroup h = t.gameObject.AddComponent<HorizontalLayoutGroup>();
        h.spacing = 14f;
        h.childControlWidth = true;
        h.childControlHeight = true;
        // Children keep their own widths rather than sharing spare room. With upper-left
        // alignment, a shorter column sits at the top instead of centring.
        h.childForceExpandWidth = false;
        h.childForceExpandHeight = false;
        h.childAlignment = TextAnchor.UpperLeft;
        t.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
        return t;
    }

    private static Image ItemIcon(Transform parent, ItemDrop.ItemData item, float size)
    {
        // The icon ignores raycasts, so clicks pass through to whatever lies beneath it.
        Image i = NewRect("Icon", parent).gameObject.AddComponent<Image>();
        Sprite sheet = null;
        // A null item or a GetIcon that throws both leave the sprite null. The colour is then made
        // fully transparent, so an empty square shows nothing.
        try { sheet = item?.GetIcon(); }
        catch (Exception) { sheet = null; }
        i.sprite = sheet;
        i.preserveAspect = true;
        i.raycastTarget = false;
        i.color = sheet != null ? Color.white : new Color(0f, 0f, 0f, 0f);
        Sized(i, size, size, 0f);
        return i;
    }

    // A compact button with a real LayoutElement, so a width asked for is the width kept.
    private static Button SmallButton(Transform parent, string text, float width, bool active, UnityEngine.Events.UnityAction action)
    {
        Button b = MakeButton(parent, text, active, action);
        // A positive width is fixed with no flex. Zero or less gives 80 and a flexible share of 1,
        // which is what the verb buttons passing 0 get.
        if (width > 0f) Sized(b, width, -1f, 0f);
        else Sized(b, 80f, -1f, 1f);
        return b;
    }

    private static string Shown(string token)
    {
        if (string.IsNullOrEmpty(token)) return string.Empty;
        // When no Localization instance exists, the raw token is shown unchanged.
        return Localization.instance == null ? token : Localization.instance.Localize(token);
    }

    private static void Tell(string text)
    {
        // Without a local player, the message is dropped.
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text, 0, null);
    }

    #endregion

    #region The barracks

    internal static void OpenBarracks(CompanionBarracksPiece house)
    {
        // Nothing opens for a null or fallen house, a headless instance or a missing GUI front
        // layer.
        if (house == null || !house.Standing || GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null) return;
        // The loadout closes without reopening the barracks, then any old barracks is destroyed,
        // so only one window exists at a time.
        CloseLoadout(false);
        CloseBarracks();
        _barrHouse = house;
        _barrHouseId = house.Id;
        // Clearing the data and the shown key makes the first fill show the counting state and
        // forces the detail to rebuild. _barrPick is kept, so an earlier pick comes back if that
        // uid is still listed.
        _barrData = null;
        _barrShown = null;

        RectTransform root = Shell("MidgardPlusBarracks", BarrWidth, _barrPosition, false, out Text title);
        _barr = root.gameObject;
        title.text = Loc.T("barr_title");
        _barrHead = Label(root, Loc.T("barr_counting"), 15, TextColor, TextAnchor.MiddleLeft, false);
        Sized(_barrHead, -1f, 24f, 1f);

        RectTransform head = Row(root, 20f);
        BarrColumn(head, Loc.T("barr_col_name"), 196f);
        BarrColumn(head, Loc.T("barr_col_role"), 170f);
        BarrColumn(head, Loc.T("barr_col_level"), 66f);
        BarrColumn(head, Loc.T("barr_col_health"), 104f);
        // A zero width makes the location heading flexible, matching the row's location label,
        // which also takes the remaining width.
        BarrColumn(head, Loc.T("barr_col_where"), 0f);

        _barrList = MakeScroll(root, out _barrScroller);
        Sized(_barrScroller.transform as RectTransform, -1f, 300f, 1f);
        _barrDetail = Column(root, -1f);

        RectTransform foot = Row(root, 36f);
        Sized(Label(foot, Loc.T("barr_foot_note"), 13, Muted, TextAnchor.MiddleLeft, false), -1f, -1f, 1f);
        // Setting the ask time to 0 makes the next BarracksTick find the time already past and ask
        // at once.
        SmallButton(foot, Loc.T("barr_refresh"), 110f, false, delegate { _barrAskAt = 0f; });
        SmallButton(foot, Loc.T("barr_close"), 110f, false, CloseBarracks);

        // Filling before any listing exists shows the counting state. The zeroed ask time then
        // makes the next tick fetch the company.
        FillBarracks();
        Hold();
        _barrAskAt = 0f; // and the company, a moment later
        ControllerUi.Focus(_barr);
    }

    // A heading column shaped like the row body it tops, so the names line up and stay
    // inside the card - a bare fixed width left short strings floating at its middle.
    private static void BarrColumn(Transform row, string text, float width)
    {
        // A positive width is fixed; zero makes the heading flexible.
        Text t = Label(row, text, 13, Muted, TextAnchor.MiddleLeft, false);
        t.fontStyle = FontStyle.Bold;
        if (width > 0f) Sized(t, width, -1f, 0f);
        else Sized(t, -1f, -1f, 1f);
    }

    internal static void CloseBarracks()
    {
        if (_barr == null) return;
        // Every reference is nulled, so later ticks, arrivals and fills return early on the _barr
        // check. _barrData, _barrPick and _barrShown survive.
        UnityEngine.Object.Destroy(_barr);
        _barr = null;
        _barrHead = null;
        _barrList = null;
        _barrDetail = null;
        _barrScroller = null;
        _barrRename = null;
        _barrDismiss = null;
        _barrInfo = null;
        _barrHouse = null;
        Hold();
    }

    // Called when the company arrives, and again on every re-ask. The open row is redrawn
    // only when the owner's own view of it changed and its rename box is not being typed into.
    internal static void BarracksArrived(CompanionBarracks.Listing listing)
    {
        // A listing that arrives after the window closed is ignored.
        if (_barr == null || listing == null) return;
        _barrData = listing;
        // A listing that is not ready pulls the next ask to at most one second away and never
        // pushes a sooner one later. For example, an ask due at now+3 moves to now+1, while one
        // due at 0 stays at 0.
        if (!listing.Ready) _barrAskAt = Mathf.Min(_barrAskAt, Time.unscaledTime + 1f);
        FillBarracks();
    }

    private static CompanionBarracks.Row BarrPicked()
    {
        if (_barrData == null || string.IsNullOrEmpty(_barrPick)) return null;
        // Returns null when there is no listing, no pick, or the picked uid is not among the rows.
        return _barrData.Rows.FirstOrDefault(r => r.Uid == _barrPick);
    }

    private static void FillBarracks()
    {
        if (_barr == null) return;
        // Until a ready listing arrives, the list is emptied and the detail is rebuilt from
        // whatever BarrPicked finds.
        if (_barrData == null || !_barrData.Ready)
        {
            _barrHead.text = Loc.T("barr_counting");
            Clear(_barrList);
            FillDetail();
            return;
        }
        _barrHead.text = HeadText(_barrData);
        // Keep where the list sat, so another refresh never snaps it back to the top.
        float keep = _barrScroller != null ? _barrScroller.verticalNormalizedPosition : 1f;
        Clear(_barrList);
        if (_barrData.Rows.Count == 0) Note(_barrList, Loc.T("barr_none"));
        foreach (CompanionBarracks.Row row in _barrData.Rows) BarrRow(row);
        // Forcing a canvas update lays out the rebuilt content first, so the saved normalized
        // position applies to the new height rather than the old.
        if (_barrScroller != null) { Canvas.ForceUpdateCanvases(); _barrScroller.verticalNormalizedPosition = keep; }

        // Leave the owner's own wording and marks alone while they are looking at him, and
        // while his rename box is being typed into.
        CompanionBarracks.Row shown = BarrPicked();
        // The key covers only uid, state, role, job and name. A change in health, level or
        // position keeps the same key, so only the info line is rewritten and the rename box stays
        // untouched.
        string shownNow = shown == null ? string.Empty
            : shown.Uid + "|" + shown.State + "|" + shown.Role + "|" + shown.Job + "|" + shown.Name;
        bool typing = _barrRename != null && _barrRename.isFocused;
        // Order and a pick click set _barrShown to null, which never equals this non-null key, so
        // the next fill rebuilds the detail.
        if (shownNow != _barrShown && !typing) FillDetail();
        else if (_barrInfo != null && shown != null) _barrInfo.text = InfoText(shown);
    }

    private static string HeadText(CompanionBarracks.Listing listing)
    {
        // Only rows in state 0 count as free.
        int free = listing.Rows.Count(r => r.State == 0);
        // If the listing is not Needed, the head shows the free count. With no houses it shows the
        // none text; otherwise it shows owned, cap and house count.
        if (!listing.Needed) return Loc.T("barr_head_free", free);
        if (listing.Houses <= 0) return Loc.T("barr_head_none");
        return Loc.T("barr_head_count", listing.Owned, listing.Cap, listing.Houses);
    }

    private static void BarrRow(CompanionBarracks.Row row)
    {
        // Only state 0 rows show gold names, a level and health. Every other state is muted, with
        // those columns blank.
        bool home = row.State == 0;
        RectTransform r = CardRow(_barrList, 38f);
        Text name = Label(r, row.Name, 16, home ? Gold : Muted, TextAnchor.MiddleLeft, false);
        name.verticalOverflow = VerticalWrapMode.Truncate;
        Sized(name, 180f, -1f, 0f);
        Sized(Label(r, RoleText(row), 14, home ? TextColor : Muted, TextAnchor.MiddleLeft, false), 170f, -1f, 0f);
        // The level appears only while CompanionLevels.On is set.
        Sized(Label(r, home && CompanionLevels.On ? Loc.T("barr_level", row.Level) : string.Empty, 14, TextColor, TextAnchor.MiddleLeft, false), 66f, -1f, 0f);
        Sized(Label(r, home ? HealthText(row) : string.Empty, 14, TextColor, TextAnchor.MiddleLeft, false), 104f, -1f, 0f);
        Text where = Label(r, WhereText(row), 14, home ? TextColor : Muted, TextAnchor.MiddleLeft, false);
        where.verticalOverflow = VerticalWrapMode.Truncate;
        Sized(where, -1f, -1f, 1f);
        string uid = row.Uid;
        // The pick button shows active for the picked uid. Clicking stores the uid and clears the
        // shown key so the detail rebuilds for this companion.
        SmallButton(r, Loc.T("barr_pick"), 86f, uid == _barrPick, delegate { _barrPick = uid; _barrShown = null; FillBarracks(); });
    }

    private static string RoleText(CompanionBarracks.Row row)
    {
        // The role stays the headline, the job its note.
        string text = Loc.T("compb_role_" + (Role)Mathf.Clamp(row.Role, 0, 4));
        // The role number is clamped into 0–4 so any value maps to a role key; for example, 7
        // reads as 4. The job title is added only for state 0 rows with a job.
        if (row.State == 0 && row.Job != 0) text += ", " + CompanionJobs.JobTitle((JobKind)row.Job);
        return text;
    }

    // A companion's health in whole points, out of his maximum when that is known - a bare
    // number otherwise.
    private static string HealthText(CompanionBarracks.Row row)
    {
        // A negative health means unknown, so the text is empty, and InfoText and the health
        // column leave it out.
        if (row.Health < 0f) return string.Empty;
        // Rounding up keeps any living remainder visible: 12.2 shows as 13, and 0.3 shows as 1
        // rather than 0.
        int now = Mathf.CeilToInt(row.Health);
        int max = Mathf.RoundToInt(row.Max);
        return max > 0 ? Loc.T("barr_health", now, max) : Loc.T("barr_health_only", now);
    }

    private static string StatusText(CompanionBarracks.Row row)
    {
        Player me = Player.m_localPlayer;
        // Precedence runs following (with its own wording when the follower name matches the local
        // player), then at work, then home (guarding for role 0, staying otherwise), then waiting.
        if (row.Follow.Length > 0)
            return me != null && row.Follow == me.GetPlayerName() ? Loc.T("barr_following_you") : Loc.T("barr_following", row.Follow);
        if (row.Job != 0) return Loc.T("barr_at_work");
        if (row.Home) return Loc.T(row.Role == 0 ? "barr_guarding" : "barr_staying");
        return Loc.T("barr_waiting");
    }

    private static string WhereText(CompanionBarracks.Row row)
    {
        // A fallen row gives its day and a missing row a fixed text; neither gets a status.
        if (row.State == 1) return Loc.T("barr_fallen", row.Day);
        if (row.State == 2) return Loc.T("barr_missing");
        string status = StatusText(row);
        // Within 8 metres of a standing house, the house wording is used. Otherwise the text gives
        // the rounded distance from the local player, so 42.6 m shows 43, or 0 when there is no
        // player.
        if (_barrHouse != null && _barrHouse.Standing && Vector3.Distance(row.At, _barrHouse.transform.position) < 8f)
            return Loc.T("barr_where_house", status);
        Player me = Player.m_localPlayer;
        int metres = me != null ? Mathf.RoundToInt(Vector3.Distance(me.transform.position, row.At)) : 0;
        return Loc.T("barr_where", status, metres);
    }

    private static string InfoText(CompanionBarracks.Row row)
    {
        List<string> parts = new() { RoleText(row) };
        // A companion not in state 0 gets only its role and where text.
        if (row.State != 0)
        {
            parts.Add(WhereText(row));
            return string.Join(". ", parts.ToArray()) + ".";
        }
        if (CompanionLevels.On) parts.Add(Loc.T("barr_level", row.Level));
        string health = HealthText(row);
        if (health.Length > 0) parts.Add(health);
        parts.Add(WhereText(row));
        // No weapons (3) takes precedence over given gear (1); at most one of the two notes is
        // added.
        if (row.Weapons == 3) parts.Add(Loc.T("lout_hover_none"));
        else if (row.Gear == 1) parts.Add(Loc.T("lout_hover_given"));
        return string.Join(". ", parts.ToArray()) + ".";
    }

    private static void FillDetail()
    {
        if (_barrDetail == null) return;
        // The old controls are gone, so their references are dropped. This keeps the typing check
        // and the tick's dismiss reset off destroyed objects, and the -100 disarms any pending
        // dismiss.
        Clear(_barrDetail);
        _barrRename = null;
        _barrDismiss = null;
        _barrInfo = null;
        _barrDismissAt = -100f;
        CompanionBarracks.Row row = BarrPicked();
        if (row == null)
        {
            // An empty string rather than null matches the empty key FillBarracks builds when
            // nothing is picked, so later fills do not rebuild the detail each time.
            _barrShown = string.Empty;
            // The pick hint shows only for a ready listing that has rows.
            Note(_barrDetail, _barrData != null && _barrData.Ready && _barrData.Rows.Count > 0 ? Loc.T("barr_pick_hint") : string.Empty);
            return;
        }
        _barrShown = row.Uid + "|" + row.State + "|" + row.Role + "|" + row.Job + "|" + row.Name;
        Sized(Label(_barrDetail, row.Name, 22, Gold, TextAnchor.LowerLeft, true), -1f, 32f, 1f);
        _barrInfo = Label(_barrDetail, InfoText(row), 14, TextColor, TextAnchor.UpperLeft, false);
        Sized(_barrInfo, -1f, 22f, 1f);

        if (row.State != 0)
        {
            Note(_barrDetail, Loc.T(row.State == 1 ? "barr_fallen_note" : "barr_missing_note"));
            RectTransform f = Row(_barrDetail, 32f);
            // Order 8 carries the uid as its argument. Clearing the pick makes the next fill show
            // no detail.
            SmallButton(f, Loc.T("barr_forget"), 160f, false, delegate { Order(row, 8, row.Uid, null); _barrPick = string.Empty; });
            Spacer(f);
            return;
        }

        RectTransform named = Row(_barrDetail, 32f);
        Sized(Label(named, Loc.T("barr_name"), 14, Muted, TextAnchor.MiddleLeft, false), 70f, -1f, 0f);
        _barrRename = CreateInputField(named, Loc.T("barr_name_hint"), InputField.ContentType.Standard, row.Name);
        // Names are capped at 24 characters in the box.
        _barrRename.characterLimit = 24;
        Sized(_barrRename, 240f, -1f, 0f);
        SmallButton(named, Loc.T("barr_rename"), 110f, false, delegate
        {
            // The name goes through CompanionStyler.CleanName. An empty or unchanged result sends
            // nothing.
            string wanted = CompanionStyler.CleanName(_barrRename != null ? _barrRename.text : string.Empty);
            if (wanted.Length == 0 || wanted == row.Name) return;
            Order(row, 4, wanted, null);
            Tell(Loc.T("compa_renamed", wanted));
            // Deactivating the box ends typing, so the next fill is free to rebuild the detail.
            if (_barrRename != null) _barrRename.DeactivateInputField();
        });
        Spacer(named);

        RectTransform role = Row(_barrDetail, 32f);
        Sized(Label(role, Loc.T("barr_role"), 14, Muted, TextAnchor.MiddleLeft, false), 70f, -1f, 0f);
        for (int r = 0; r <= 4; r++)
        {
            // The slot-4 role button appears only when the HealerCompanion setting is on, or when
            // the companion already holds that role, so a current role always has its button.
            if (r == 4 && !(Plugin.HealerCompanion != null && Plugin.HealerCompanion.Value) && row.Role != 4) continue;
            int choice = r;
            SmallButton(role, Loc.T("compb_role_" + (Role)r), 120f, row.Role == r,
                delegate
                {
                    if (row.Role == choice) return;
                    // The role number is sent as an invariant-culture string.
                    Order(row, 5, choice.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        Loc.T("barr_told_role", row.Name, Loc.T("compb_role_" + (Role)choice)));
                });
        }
        Spacer(role);

        RectTransform verbs = Row(_barrDetail, 34f);
        // Follow shows active only when the companion is following the local player.
        SmallButton(verbs, Loc.T("barr_follow"), 0f, row.Follow.Length > 0 && Player.m_localPlayer != null && row.Follow == Player.m_localPlayer.GetPlayerName(),
            delegate { Order(row, 1, string.Empty, Loc.T("barr_told_follow", row.Name)); });
        SmallButton(verbs, Loc.T("barr_stay"), 0f, false,
            delegate { Order(row, 2, string.Empty, Loc.T("barr_told_stay", row.Name)); });
        SmallButton(verbs, Loc.T("barr_home"), 0f, false,
            delegate { Order(row, 3, string.Empty, Loc.T("barr_told_home", row.Name)); });
        // Release appears only when the companion has a job.
        if (row.Job != 0)
            SmallButton(verbs, Loc.T("barr_release"), 0f, false,
                delegate { Order(row, 6, string.Empty, Loc.T("barr_told_release", row.Name)); });

        RectTransform bottom = Row(_barrDetail, 34f);
        SmallButton(bottom, Loc.T("lout_open"), 200f, true, delegate { LoadoutFrom(row); });
        Spacer(bottom);
        // Dismiss takes two clicks within ConfirmSeconds. With _barrDismissAt at -100, the gap is
        // always large, so the first click only arms it and relabels the button; a second click
        // inside the window sends order 7.
        _barrDismiss = SmallButton(bottom, Loc.T("barr_dismiss"), 200f, false, delegate
        {
            if (Time.unscaledTime - _barrDismissAt > ConfirmSeconds)
            {
                _barrDismissAt = Time.unscaledTime;
                SetText(_barrDismiss, Loc.T("barr_dismiss_sure"));
                return;
            }
            _barrDismissAt = -100f;
            Order(row, 7, string.Empty, Loc.T("barr_told_dismiss", row.Name));
            _barrPick = string.Empty;
        });
    }

    // An order may reach a companion who has walked off, so the screen re-asks a moment later.
    private static void Order(CompanionBarracks.Row row, int order, string arg, string said)
    {
        // The order is sent with the stored house id, not the house reference.
        CompanionBarracks.Order(_barrHouseId, row, order, arg);
        if (!string.IsNullOrEmpty(said)) Tell(said);
        _barrShown = null;
        // The next ask comes 0.6 s after an order, instead of waiting for the tick's three-second
        // cadence.
        _barrAskAt = Time.unscaledTime + 0.6f;
    }

    // One companion's loadout, when he stands near enough; a far, missing or dead one is said so.
    private static void LoadoutFrom(CompanionBarracks.Row row)
    {
        Player me = Player.m_localPlayer;
        // The companion is looked up only when its id is set and a ZNetScene exists, and the
        // loadout opens only for a loaded, living body within LoutReach of the player.
        GameObject spawn = ZNetScene.instance != null && !row.Id.IsNone() ? ZNetScene.instance.FindInstance(row.Id) : null;
        Character body = spawn != null ? spawn.GetComponent<Character>() : null;
        if (me == null || body == null || body.IsDead() || Vector3.Distance(me.transform.position, body.transform.position) > LoutReach)
        {
            Tell(Loc.T("barr_loadout_far", row.Name));
            return;
        }
        // Passing the house gives the loadout its back button.
        OpenLoadout(body, _barrHouse);
    }

    internal static void BarracksTick()
    {
        if (_barr == null) return;
        Player me = Player.m_localPlayer;
        // The window closes when the player is missing or dead, the house is gone or fallen,
        // CompanionBarracks is off, or the player is beyond BarrReach.
        if (me == null || me.IsDead() || _barrHouse == null || !_barrHouse.Standing
            || !CompanionBarracks.On || Vector3.Distance(me.transform.position, _barrHouse.transform.position) > BarrReach)
        {
            CloseBarracks();
            return;
        }
        // Cancel closes the window unless Typing() reports text entry.
        if (ControllerUi.CancelPressed() && !Typing()) { CloseBarracks(); return; }
        // An armed dismiss that was not confirmed in time gets its normal label back.
        if (_barrDismiss != null && _barrDismissAt > 0f && Time.unscaledTime - _barrDismissAt > ConfirmSeconds)
        {
            _barrDismissAt = -100f;
            SetText(_barrDismiss, Loc.T("barr_dismiss"));
        }
        // Asks come every three seconds unless Order, the refresh button or an unready listing
        // brought the time forward.
        if (Time.unscaledTime >= _barrAskAt)
        {
            _barrAskAt = Time.unscaledTime + 3f;
            CompanionBarracks.Ask(_barrHouseId);
        }
    }

    #endregion

    #region The loadout

    internal static void OpenLoadout(Character body, CompanionBarracksPiece house)
    {
        Player me = Player.m_localPlayer;
        // Nothing opens without a body and a local player, on a headless instance, without a GUI
        // front layer, or while CompanionLoadout is off.
        if (body == null || me == null || GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null || !CompanionLoadout.On) return;
        ZNetView nv = body.GetComponent<ZNetView>();
        // Only a valid companion in the MidgardPlusCompanion group that CompanionDismiss.BelongsTo
        // the player opens; any other body gets the not-yours message.
        if (nv == null || !nv.IsValid() || body.m_group != "MidgardPlusCompanion" || !CompanionDismiss.BelongsTo(nv.GetZDO(), me))
        { Tell(Loc.T("compu_not_yours")); return; }
        CloseBarracks();
        // The loadout closes with no reopen, so the barracks does not flash back up.
        CloseLoadout(false);
        _loutBody = body;
        _loutHouse = house;
        _loutPage = 0;
        // Clearing the stored sign keeps no earlier signature for this companion.
        _loutSign = null;
        // Claim the companion a moment before a click rather than at it.
        if (!nv.IsOwner()) nv.ClaimOwnership();
        _loutClaimAt = Time.unscaledTime + 1f;

        RectTransform root = Shell("MidgardPlusLoadout", LoutWidth, _loutPosition, true, out _loutTitle);
        _lout = root.gameObject;
        _loutContent = Column(root, -1f);

        RectTransform bottom = Row(root, 36f);
        Sized(Label(bottom, Loc.T("lout_foot_note"), 13, Muted, TextAnchor.MiddleLeft, false), -1f, -1f, 1f);
        // The back button exists only when the loadout was opened from a house.
        if (house != null) SmallButton(bottom, Loc.T("lout_back"), 150f, false, delegate { CloseLoadout(true); });
        SmallButton(bottom, Loc.T("barr_close"), 110f, false, delegate { CloseLoadout(false); });

        FillLoadout();
        Hold();
        ControllerUi.Focus(_lout);
    }

    internal static void CloseLoadout(bool reopen)
    {
        if (_lout == null) return;
        // The house is copied before its field is nulled so the reopen check can still use it.
        CompanionBarracksPiece home = _loutHouse;
        UnityEngine.Object.Destroy(_lout);
        _lout = null;
        _loutContent = null;
        _loutTitle = null;
        _loutBody = null;
        _loutHouse = null;
        Hold();
        Player me = Player.m_localPlayer;
        // The barracks reopens only when asked to, with the house still standing and the player
        // within BarrReach.
        if (reopen && home != null && home.Standing && me != null
            && Vector3.Distance(me.transform.position, home.transform.position) <= BarrReach)
            OpenBarracks(home);
    }

    // Changes whenever what is shown could have changed: the mode, the equipped gear or what
    // the player carries that would fit.
    private static string LoadoutSign()
    {
        System.Text.StringBuilder s = new();
        Humanoid h = _loutBody as Humanoid;
        CompanionBehaviour beh = _loutBody != null ? _loutBody.GetComponent<CompanionBehaviour>() : null;
        // The sign opens with the in-charge flag, loadout mode, unarm state and page. It then adds
        // each equipped item's name, quality and a g or o for given gear, then each carried item
        // that fits, with name, stack and quality. Swapping a sword or picking up one more arrow
        // changes it.
        s.Append(beh != null && beh.InCharge ? "1" : "0")
         .Append(CompanionLoadout.Mode(_loutBody))
         .Append(CompanionUnarm.State(_loutBody))
         .Append('|').Append(_loutPage);
        if (h != null && h.GetInventory() != null)
            foreach (ItemDrop.ItemData it in h.GetInventory().GetAllItems())
                if (it != null && it.m_shared != null && it.m_equipped)
                    s.Append('|').Append(it.m_shared.m_name).Append(it.m_quality).Append(CompanionGear.IsGiven(it) ? "g" : "o");
        Player me = Player.m_localPlayer;
        Inventory inventory = me != null ? me.GetInventory() : null;
        if (inventory != null)
            foreach (ItemDrop.ItemData it in inventory.GetAllItems())
                if (CompanionLoadout.Fits(it)) s.Append('#').Append(it.m_shared.m_name).Append(it.m_stack).Append(it.m_quality);
        return s.ToString();
    }

    private static string ItemName(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null) return string.Empty;
        string name = Shown(item.m_shared.m_name);
        // Quality is noted only above 1, after the localized name.
        if (item.m_quality > 1) name += " " + Loc.T("lout_quality", item.m_quality);
        return name;
    }

    #endregion
}
