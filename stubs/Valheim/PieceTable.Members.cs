// Stand-in for the game's PieceTable: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class PieceTable
{
    public bool GetPieceIndex(Piece target, out Vector2Int index, out Piece.PieceCategory category)
    {
        int at = target == null ? -1 : m_pieces.FindIndex(p => p != null && p.name == Utils.GetPrefabName(target.gameObject));
        index = new Vector2Int(at, 0);
        category = at >= 0 && m_pieces[at].GetComponent<Piece>() is Piece piece ? piece.m_category : Piece.PieceCategory.Misc;
        return at >= 0;
    }
    public void SetSelected(Vector2Int index) => SetSelected(index.x);
    public void SetCategory(object category) {  }
}
