// Stand-in for the game's Recipe: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Recipe
{
    public int GetAmount(int p0, out int quality, out ItemDrop.ItemData waybread, int p3) { quality = default; waybread = default; return default; }
    public CraftingStation m_craftingStation;
    public int m_minStationLevel;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}


public partial class Recipe
{
}
