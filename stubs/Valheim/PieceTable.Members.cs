// Stand-in for the game's PieceTable: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class PieceTable
{
    public bool GetPieceIndex(Piece target, out Vector2Int index, out object category) { index = default; category = default; return default; }
    public void SetCategory(object category) {  }
    public void UpdateAvailable(HashSet<string> p0, Player player, bool p2, bool p3) {  }
}
