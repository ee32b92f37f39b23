// Stand-in for the game's InventoryGui: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class InventoryGui
{
    /// <summary>While a container is open, the panel's title is its name.</summary>
    public void UpdateContainer()
    {
        if (m_currentContainer == null || m_containerName == null) return;
        m_containerName.text = Localization.instance.Localize(m_currentContainer.m_name);
    }
    public void Awake()
    {
        instance = this;
        GameObject title = new GameObject("ContainerName", typeof(RectTransform));
        title.transform.SetParent(transform, false);
        m_containerName = title.AddComponent<TMPro.TextMeshProUGUI>();
    }
    public void OnRepairPressed()
    {
        RepairOneItem();
        UpdateRepair();
    }
    /// <summary>Opens the bag; at a crafting station the player works at it.</summary>
    public void Show(Container container = null, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
        UpdateRecipeList();
    }
    public void Hide()
    {
        m_visible = false;
        m_craftTimer = -1f;
        m_currentContainer = null;
        Player.m_localPlayer?.SetCraftingStation(null);
    }
    /// <summary>The repair button is on while the station can mend something.</summary>
    public void UpdateRepair() => m_repairEnabled = HaveRepairableItems();
    /// <summary>The recipes the current station makes (or the bag's own, with none).</summary>
    public void UpdateRecipeList()
    {
        m_availableRecipes.Clear();
        CraftingStation station = Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
        foreach (Recipe recipe in ObjectDB.instance != null ? ObjectDB.instance.m_recipes : new List<Recipe>())
            if (recipe.m_enabled && recipe.m_item != null && (recipe.m_craftingStation == null || (station != null && recipe.m_craftingStation.m_name == station.m_name)))
                m_availableRecipes.Add(recipe);
    }
    /// <summary>Starts crafting the selected recipe when the player has what it needs.</summary>
    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_selectedRecipe == null || m_craftTimer >= 0f) return;
        if (!player.NoCostCheat() && !player.HaveRequirements(m_selectedRecipe, false, 1, 1)) return;
        m_craftRecipe = m_selectedRecipe;
        m_craftUpgradeItem = null;
        m_multiCrafting = false;
        m_craftTimer = 0f;
    }
    /// <summary>Advances the craft; when its time is up the item is made and the timer goes back to -1.</summary>
    public void UpdateRecipe(Player player, float dt)
    {
        SetupRequirementList(player);
        if (m_craftTimer < 0f) return;
        m_craftTimer += dt;
        if (m_craftTimer < m_craftDuration) return;
        DoCrafting(player);
        m_craftTimer = -1f;
    }
    public void OnCraftCancelPressed() => m_craftTimer = -1f;
    /// <summary>One requirement row: the item's name as its tooltip, what the bag holds against what is needed, red when short.</summary>
    public void SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, int quality, int craftMultiplier)
    {
        int need = req.GetAmount(quality) * Mathf.Max(1, craftMultiplier);
        string name = req.m_resItem.m_itemData.m_shared.m_name;
        int have = player.GetInventory().CountItems(name);
        TMPro.TMP_Text amount = elementRoot.Find("res_amount").GetComponent<TMPro.TMP_Text>();
        amount.text = have + "/" + need;
        amount.color = have >= need ? Color.white : Color.red;
        UITooltip tip = elementRoot.GetComponent<UITooltip>();
        if (tip != null) tip.m_text = name;
    }
}
