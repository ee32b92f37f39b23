// Stand-in for the game's Piece: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Piece
{
    public partial class Requirement
    {
        public int m_extraAmountOnlyOneIngredient;
        public bool m_upgraderResource;
    }
}

public partial class Piece
{
    /// <summary>The pieces with comfort within the radius of the point.</summary>
    public static void GetAllComfortPiecesInRadius(Vector3 point, float radius, List<Piece> comfortPieces)
    {
        foreach (Piece piece in UnityEngine.Object.FindObjectsOfType<Piece>())
            if (piece.m_comfort > 0 && Vector3.Distance(piece.transform.position, point) <= radius) comfortPieces.Add(piece);
    }
    public int m_comfort;
    /// <summary>The local player built it.</summary>
    public bool IsCreator() => Player.m_localPlayer != null && GetCreator() == Player.m_localPlayer.GetPlayerID();
    public bool m_cultivatedGroundOnly;
    public string m_description = "";
    public PieceCategory m_category;
    public string m_dlc;
    public EffectList m_placeEffect;
    public bool m_removePiece;
    public bool m_repairPiece;
}

public static partial class PieceExtensions
{
    /// <summary>The creator with the platform user beside the player id (the stand-in keeps the player id).</summary>
    public static void SetCreator(this Piece piece, long uid, Splatform.PlatformUserID platformUser) => piece.SetCreator(uid);
}
