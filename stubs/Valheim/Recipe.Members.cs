// Stand-in for the game's Recipe: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Recipe
{
    /// <summary>
    /// How many one craft makes; quality is the level crafted. For a recipe that needs only one of its ingredients, the
    /// local player's first one held (and how many it takes) is picked, and its extra is made too.
    /// </summary>
    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        need = quality;
        singleReqItem = null;
        int extra = 0;
        Player player = Player.m_localPlayer;
        if (m_requireOnlyOneIngredient && player != null) singleReqItem = player.GetFirstRequiredItem(player.GetInventory(), this, quality, out need, out extra, craftMultiplier);
        return (m_amount + extra) * craftMultiplier;
    }
    public CraftingStation m_craftingStation;
    public int m_minStationLevel;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}


public partial class Recipe
{
}
