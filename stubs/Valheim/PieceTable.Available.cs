// Stand-in for the game's PieceTable build menu: the pieces it lists, the enabled ones the player knows
// (with free building, every enabled one).
using System.Collections.Generic;
using UnityEngine;

public partial class PieceTable
{
    /// <summary>The pieces the build menu lists, as last worked out by UpdateAvailable.</summary>
    public readonly List<Piece> m_availablePieces = new List<Piece>();

    public void UpdateAvailable(HashSet<string> known, Player player, bool p2, bool freeBuild)
    {
        m_availablePieces.Clear();
        foreach (GameObject go in m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece != null && piece.m_enabled && (freeBuild || known.Contains(piece.m_name))) m_availablePieces.Add(piece);
        }
    }
}
