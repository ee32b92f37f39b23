// Stand-in for the game's Hud (the build HUD's selected-piece info with its requirement slots) and
// BuildUi (the build menu with its category tabs).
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

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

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
            slot.transform.Find("res_name").GetComponent<TMP_Text>().text = requirement.m_resItem != null ? requirement.m_resItem.m_itemData.m_shared.m_name : "";
            slot.transform.Find("res_amount").GetComponent<TMP_Text>().text = requirement.m_amount.ToString();
        }
    }
}

public partial class BuildUi : MonoBehaviour
{
    public RectTransform m_tabContainer;

    public void OpenBuildMenu() => m_tabContainer.gameObject.SetActive(false);
}
