/*
 * Builds a window with one card per active faction, showing its standing, the treaty text, and
 * tribute, trade and pact buttons. Opening first closes the barracks, the loadout and any earlier
 * diplomacy window, then builds the frame at the barracks position and fills it. Each later
 * FillDiplomacy call rebuilds every card. The buttons only send requests through Offer and change
 * nothing locally.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MidgardPlus.Content;

internal static partial class AdminPanel
{
    private const float DiploWidth = 720f;
    private static GameObject _diplo;
    private static RectTransform _diploList;
    private static int _diploFocus;

    internal static bool DiplomacyOpen => _diplo != null;

    /// <summary>The diplomacy window, one card a faction in play; it fills once the server's rows are heard.</summary>
    internal static void OpenDiplomacy(int faction)
    {
        // Nothing is built without a local player, on a headless instance, or while there is no
        // custom GUI layer.
        if (Player.m_localPlayer == null || Jotunn.Managers.GUIManager.IsHeadless() || Jotunn.Managers.GUIManager.CustomGUIFront == null) return;
        CloseBarracks();
        CloseLoadout(false);
        CloseDiplomacy();
        _diploFocus = faction;
        RectTransform root = Shell("MidgardPlusDiplomacy", DiploWidth, _barrPosition, false, out Text title);
        _diplo = root.gameObject;
        title.text = Loc.T("diplo_title");
        _diploList = Column(root, -1f);
        RectTransform foot = Row(root, 36f);
        Spacer(foot);
        SmallButton(foot, Loc.T("barr_close"), 110f, false, CloseDiplomacy);
        FillDiplomacy();
        Hold();
    }

    internal static void CloseDiplomacy()
    {
        if (_diplo == null) return;
        Object.Destroy(_diplo);
        _diplo = null;
        // With _diploList cleared, a later FillDiplomacy returns at once instead of drawing into a
        // destroyed list.
        _diploList = null;
        Hold();
    }

    /// <summary>Each faction in play: standing, tributes left today, the treaty in force and the offers.</summary>
    internal static void FillDiplomacy()
    {
        if (_diploList == null) return;
        Clear(_diploList);
        GameObject focus = null;
        for (int f = 1; f <= FactionBook.Count; f++)
        {
            if (!FactionBook.Active(f)) continue;
            Diplomacy.Row row = Diplomacy.Of(f);
            RectTransform card = CardRow(_diploList, 64f);
            Text name = Label(card, FactionBook.Name(f), 18, FactionColour(f), TextAnchor.MiddleLeft, true);
            Sized(name, 150f, -1f, 0f);
            // A faction with no row yet gets only the placeholder and no buttons, so focus never
            // lands on its card.
            if (row == null)
            {
                Sized(Label(card, Loc.T("diplo_asking"), 14, Muted), -1f, -1f, 1f);
                continue;
            }
            Sized(Label(card, Loc.T("diplo_standing", row.Standing) + "\n" + TreatyText(row), 14, TextColor), -1f, -1f, 1f);
            // Each pass takes its own copy of f. Without it, every lambda would share the one loop
            // variable and see its final value, FactionBook.Count + 1.
            int faction = f;
            Button tribute = SmallButton(card, Loc.T("diplo_tribute", row.GiftsLeft), 150f, false, () => Offer(faction, 3));
            SmallButton(card, Loc.T("diplo_offer_trade"), 110f, row.TradeUntil >= VillageLife.Today(), () => Offer(faction, 0));
            SmallButton(card, Loc.T("diplo_offer_pact"), 110f, row.PactUntil >= VillageLife.Today(), () => Offer(faction, 1));
            // The first tribute button is the fallback, and the button for _diploFocus replaces
            // it. With factions 1 to 3 active and _diploFocus 2, focus ends on faction 2; with
            // _diploFocus 9 it stays on faction 1.
            if (focus == null || faction == _diploFocus) focus = tribute.gameObject;
        }
        if (focus != null) ControllerUi.Focus(focus);
    }

    private static string TreatyText(Diplomacy.Row row)
    {
        int today = VillageLife.Today();
        // War hides any pact or trade. A day equal to today still counts: on day 10, WarUntil 10
        // is war, and PactUntil 12 with TradeUntil 15 shows both texts joined by a comma.
        if (row.WarUntil >= today) return Loc.T("diplo_war", row.WarUntil);
        string text = row.PactUntil >= today ? Loc.T("diplo_pact", row.PactUntil) : "";
        if (row.TradeUntil >= today) text += (text.Length > 0 ? ", " : "") + Loc.T("diplo_trade", row.TradeUntil);
        return text.Length > 0 ? text : Loc.T("diplo_none");
    }

    // The server decides; its answer brings the rows again.
    private static void Offer(int faction, int act)
    {
        Diplomacy.Act(faction, act, 0);
    }
}
