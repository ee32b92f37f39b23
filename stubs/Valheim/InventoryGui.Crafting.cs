// Stand-in for the game's InventoryGui at a crafting station: the open state, the recipe list, the craft
// timer (a craft takes m_craftDuration seconds of frames, then uses the materials, or for a recipe that needs only one
// of them the first one held, and adds the item) and
// repairing worn items at the station that can mend them; while a container is open its panel is updated each frame.
using System.Collections.Generic;
using UnityEngine;

public partial class InventoryGui
{
    private bool m_visible;
    private Container m_currentContainer;
    private float m_craftTimer = -1f;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private bool m_multiCrafting;
    private bool m_repairEnabled;
    public float m_craftDuration = 2f;
    /// <summary>The recipe picked in the list.</summary>
    public Recipe m_selectedRecipe;
    public readonly List<Recipe> m_availableRecipes = new List<Recipe>();

    private void Update()
    {
        if (!m_visible || Player.m_localPlayer == null) return;
        UpdateRecipe(Player.m_localPlayer, Time.deltaTime);
        if (m_currentContainer != null) UpdateContainer();
    }

    public bool IsRepairEnabled() => m_repairEnabled;

    /// <summary>The selected recipe's requirement rows (built on first use: a tooltip and an amount label each).</summary>
    public readonly List<Transform> m_recipeRequirementList = new List<Transform>();

    private void SetupRequirementList(Player player)
    {
        Recipe recipe = m_selectedRecipe;
        if (recipe == null) return;
        for (int i = 0; i < recipe.m_resources.Length; i++)
        {
            if (i >= m_recipeRequirementList.Count)
            {
                GameObject row = new GameObject("req" + i, typeof(RectTransform));
                row.transform.SetParent(transform, false);
                row.AddComponent<UITooltip>();
                GameObject label = new GameObject("res_amount", typeof(RectTransform));
                label.transform.SetParent(row.transform, false);
                label.AddComponent<TMPro.TextMeshProUGUI>();
                m_recipeRequirementList.Add(row.transform);
            }
            if (recipe.m_resources[i]?.m_resItem != null) SetupRequirement(m_recipeRequirementList[i], recipe.m_resources[i], player, 1, 1);
        }
    }

    private void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        if (recipe == null || player == null) return;
        if (!player.NoCostCheat() && !player.HaveRequirements(recipe, false, 1, 1)) return;
        int made = recipe.m_amount;
        if (recipe.m_requireOnlyOneIngredient && !player.NoCostCheat())
        {
            // Only the first ingredient held is used, and it makes its extra too.
            ItemDrop.ItemData single = player.GetFirstRequiredItem(player.GetInventory(), recipe, 1, out int need, out int extra, 1);
            if (single == null || !player.GetInventory().CanAddItem(recipe.m_item.gameObject, made + extra)) return;
            player.GetInventory().RemoveItem(single.m_shared.m_name, need, single.m_quality);
            made += extra;
        }
        else
        {
            if (!player.GetInventory().CanAddItem(recipe.m_item.gameObject, made)) return;
            if (!player.NoCostCheat()) player.ConsumeResources(recipe.m_resources, 1, -1, 1);
        }
        player.GetInventory().AddItem(recipe.m_item.gameObject, made);
        Game.instance?.GetPlayerProfile().IncrementStatItemCraft(recipe.m_item.gameObject.name);
    }

    /// <summary>Whether a worn item in the bag can be mended at the current station.</summary>
    private bool HaveRepairableItems()
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.GetCurrentCraftingStation() == null) return false;
        List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
        player.GetInventory().GetWornItems(worn);
        return worn.Count > 0;
    }

    /// <summary>Mends the first worn item to its full durability.</summary>
    private void RepairOneItem()
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.GetCurrentCraftingStation() == null) return;
        List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
        player.GetInventory().GetWornItems(worn);
        if (worn.Count == 0) return;
        worn[0].m_durability = worn[0].GetMaxDurability();
        player.Message(MessageHud.MessageType.Center, "$msg_repaired");
    }
}
