// Stand-in for the game's InventoryGui: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class InventoryGui
{
    public void UpdateContainer() { }
    public void Awake() { }
    public void OnRepairPressed() { }
    public void Show() { }
    public void Hide() { }
    public void UpdateRepair() { }
    public void UpdateRecipeList() { }
    public void OnCraftPressed() { }
    public void UpdateRecipe() { }
    public void OnCraftCancelPressed() { }
    public void SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, int quality, int craftMultiplier) { }
}
