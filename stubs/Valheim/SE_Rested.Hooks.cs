// Stand-in for the game's SE_Rested: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SE_Rested
{
    private static readonly List<Piece> s_tempPieces = new List<Piece>();

    /// <summary>The comfort pieces within 10 m of the point.</summary>
    public static List<Piece> GetNearbyComfortPieces(Vector3 point)
    {
        s_tempPieces.Clear();
        Piece.GetAllComfortPiecesInRadius(point, 10f, s_tempPieces);
        return s_tempPieces;
    }

    /// <summary>1, plus 1 in shelter, plus the comfort of each nearby comfort piece.</summary>
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        int comfort = 1 + (inShelter ? 1 : 0);
        foreach (Piece piece in GetNearbyComfortPieces(position)) comfort += piece.m_comfort;
        return comfort;
    }

    /// <summary>The rest lasts the base time plus the time per comfort level above 1.</summary>
    public void UpdateTTL()
    {
        Vector3 at = m_character != null ? m_character.transform.position : Vector3.zero;
        m_ttl = m_baseTTL + (CalculateComfortLevel(true, at) - 1) * m_TTLPerComfortLevel;
    }
}
