// Stand-in for the game's Recipe: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Recipe
{
    /// <summary>How many one craft makes; quality is the level crafted; the single ingredient is left empty (the stand-in has no one-of recipes picked).</summary>
    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        need = quality;
        singleReqItem = null;
        return m_amount * craftMultiplier;
    }
    public CraftingStation m_craftingStation;
    public int m_minStationLevel;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}


public partial class Recipe
{
}
