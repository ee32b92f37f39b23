// Stand-in for the game's SE_Rested: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SE_Rested
{
    public static List<Piece> GetNearbyComfortPieces(Vector3 point) => default;
    public static int CalculateComfortLevel(bool p0, Vector3 p1) => default;
    public void UpdateTTL() { }
}
