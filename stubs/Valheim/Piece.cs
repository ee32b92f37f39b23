// Stand-in for the game's build pieces: Piece (its requirements, crafting station, creator) and
// PieceTable (a build tool's list of pieces, with the selected one).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Piece : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public bool m_canBeRemoved = true;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = Array.Empty<Requirement>();
    private ZNetView m_nview;
    private long m_creator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
    }

    /// <summary>Records who built the piece; set once, when a player places it.</summary>
    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.GetZDO() != null && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, m_creator) : m_creator;
    public bool IsPlacedByPlayer() => GetCreator() != 0L;

    /// <summary>The global key that makes this piece free to build: "nobuildcost".</summary>
    public string FreeBuildKey() => "nobuildcost";

    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
        /// <summary>Stand-in: a copy of the row.</summary>
        public Requirement Clone() => (Requirement)MemberwiseClone();
    }
}

public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public bool m_canRemovePieces = true;
    private int m_selected;

    public Piece GetSelectedPiece() => m_selected >= 0 && m_selected < m_pieces.Count && m_pieces[m_selected] != null ? m_pieces[m_selected].GetComponent<Piece>() : null;
    /// <summary>Selects the piece at this index of the list (the build menu's click).</summary>
    public void SetSelected(int index) => m_selected = index;
    public int GetSelectedIndex() => m_selected;
}
