// Stand-in for the game's Hud (the build HUD's selected-piece info with its requirement slots) and
// BuildUi (the build menu with its category tabs). The stand-in lays the UI out itself in Awake: a
// requirement row of slots (icon, name, amount, tooltip), the piece description, and the build menu
// panel with its tab bar and input help. While the local player builds, the piece info follows the
// selected piece; the build-menu button opens the menu.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    public BuildUi m_buildUi;
    public TMP_Text m_pieceDescription;
    public GameObject[] m_requirementItems = Array.Empty<GameObject>();
    private static readonly TMP_FontAsset s_font = new TMP_FontAsset { name = "AveriaSerifLibre-Bold" };

    private void Awake()
    {
        instance = this;
        if (m_requirementItems.Length > 0) return;
        RectTransform root = Panel("HudRoot", transform);
        m_rootObject = root.gameObject;
        RectTransform info = Panel("PieceInfo", root);
        m_pieceDescription = Label("Description", info);
        m_hoverName = Label("HoverName", root);
        RectTransform row = Panel("Requirements", info);
        row.sizeDelta = new Vector2(400f, 60f);
        m_requirementItems = new GameObject[6];
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            RectTransform slot = Panel("Req" + i, row);
            slot.sizeDelta = new Vector2(60f, 60f);
            slot.gameObject.AddComponent<UITooltip>();
            new GameObject("res_icon", typeof(RectTransform), typeof(Image)).transform.SetParent(slot, false);
            Label("res_name", slot);
            Label("res_amount", slot);
            slot.gameObject.SetActive(false);
            m_requirementItems[i] = slot.gameObject;
        }
        RectTransform menu = Panel("BuildMenu", root);
        m_buildUi = menu.gameObject.AddComponent<BuildUi>();
        m_buildUi.m_tabContainer = Panel("TabContainer", menu);
        Label("Text", Panel("Left", Panel("MK hints", Panel("InputHelp", menu))));
        menu.gameObject.SetActive(false);
    }

    private static RectTransform Panel(string name, Transform parent)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    private static TMP_Text Label(string name, Transform parent)
    {
        TMP_Text text = Panel(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        text.font = s_font;
        return text;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player != null) UpdateCrosshair(player, 0f);
        if (player == null || !player.InPlaceMode()) return;
        if (ZInput.GetButtonDown("BuildMenu")) m_buildUi.OpenBuildMenu();
        UpdatePieceInfo(player, player.GetSelectedPiece());
    }

    /// <summary>Fills the selected piece's info: one requirement slot per requirement row.</summary>
    public void UpdatePieceInfo(Player player, Piece piece)
    {
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            GameObject slot = m_requirementItems[i];
            bool used = piece != null && i < piece.m_resources.Length;
            slot.SetActive(used);
            if (!used) continue;
            Piece.Requirement requirement = piece.m_resources[i];
            ItemDrop.ItemData item = requirement.m_resItem != null ? requirement.m_resItem.m_itemData : null;
            slot.transform.Find("res_icon").GetComponent<Image>().sprite = item?.GetIcon();
            slot.transform.Find("res_name").GetComponent<TMP_Text>().text = item != null ? Localization.instance.Localize(item.m_shared.m_name) : "";
            slot.transform.Find("res_amount").GetComponent<TMP_Text>().text = requirement.m_amount.ToString();
        }
    }
}

public partial class BuildUi : MonoBehaviour
{
    public RectTransform m_tabContainer;

    /// <summary>Shows the menu. The stand-in's piece tables have one category, so the tab bar stays hidden.</summary>
    public void OpenBuildMenu()
    {
        gameObject.SetActive(true);
        m_tabContainer.gameObject.SetActive(false);
    }
}
