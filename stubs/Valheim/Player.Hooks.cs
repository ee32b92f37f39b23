// Stand-in for the game's Player: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Player
{
    private bool m_spawned;
    public void OnSpawned() { m_spawned = true; Arrive(); }
    public void SetControls(bool secondaryAttack, bool secondaryAttackHold) { }
    public void UseEitr(float v) => m_eitr = Mathf.Max(0f, m_eitr - v);
    public void FixedUpdate() { UpdateCrouch(); UpdateMotion(Time.fixedDeltaTime); UpdateDraw(Time.fixedDeltaTime); CustomFixedUpdate(Time.fixedDeltaTime); }
    /// <summary>Consumables can be eaten (the stand-in keeps no per-food limits).</summary>
    public bool CanConsumeItem(ItemDrop.ItemData item, bool checkWorldLevel = false) => item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
    /// <summary>An equipped item is taken out of the hand, any other is equipped.</summary>
    public void ToggleEquipped(ItemDrop.ItemData item)
    {
        if (item == null || !item.IsEquipable()) return;
        if (item.m_equipped) UnequipItem(item);
        else EquipItem(item);
    }
    public void UpdateActionQueue() { }
    /// <summary>After loading, the items saved as equipped are equipped again.</summary>
    public void EquipInventoryItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (!item.m_equipped) continue;
            item.m_equipped = false;
            EquipItem(item, false);
        }
    }
    /// <summary>The repair tool on the hovered piece: a damaged one is mended for the build stamina, in reach of its ward.</summary>
    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece = null)
    {
        Piece hovered = GetHoveringPiece();
        WearNTear wear = hovered != null ? hovered.GetComponent<WearNTear>() : null;
        if (wear == null || !PrivateArea.CheckAccess(hovered.transform.position)) return;
        if (!wear.Repair())
        {
            Message(MessageHud.MessageType.TopLeft, hovered.m_name + " $msg_doesnotneedrepair");
            return;
        }
        UseStamina(GetBuildStamina());
        if (toolItem != null && toolItem.m_shared.m_useDurability) toolItem.m_durability -= toolItem.m_shared.m_useDurabilityDrain;
        Message(MessageHud.MessageType.TopLeft, hovered.m_name + " $msg_repaired");
    }
    /// <summary>Whether the bag holds each requirement of the recipe for that many crafts at that quality.</summary>
    /// <summary>Whether the bag holds every ingredient, or for a recipe that needs only one of them, any one.</summary>
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount)
    {
        bool any = false;
        foreach (Piece.Requirement req in piece.m_resources ?? new Piece.Requirement[0])
        {
            if (req?.m_resItem == null) continue;
            bool enough = GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) >= req.GetAmount(qualityLevel) * amount;
            if (!enough && !piece.m_requireOnlyOneIngredient) return false;
            any |= enough;
        }
        return !piece.m_requireOnlyOneIngredient || any;
    }
    /// <summary>
    /// For a recipe that needs only one of its ingredients: the first ingredient the inventory holds enough of, in one
    /// quality, with the amount the craft takes and the extra it makes; null (and no amounts) when none is held.
    /// </summary>
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier)
    {
        amount = extraAmount = 0;
        foreach (Piece.Requirement req in recipe.m_resources ?? new Piece.Requirement[0])
        {
            if (req?.m_resItem == null) continue;
            ItemDrop.ItemData.SharedData shared = req.m_resItem.m_itemData.m_shared;
            int need = req.GetAmount(qualityLevel) * craftMultiplier;
            for (int quality = 0; quality <= shared.m_maxQuality; quality++)
            {
                if (inventory.CountItems(shared.m_name, quality) < need) continue;
                amount = need;
                extraAmount = req.m_extraAmountOnlyOneIngredient;
                return inventory.GetItem(shared.m_name, quality);
            }
        }
        return null;
    }
    /// <summary>The foods set the maximums; every 10 s their regen heals, scaled by the status effects.</summary>
    public void UpdateFood(float dt, bool forceUpdate)
    {
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        m_health = m_baseHP + hp;
        m_maxStamina = m_baseStamina + stamina;
        m_maxEitr = eitr;
        m_foodRegenTimer += dt;
        if (m_foodRegenTimer < 10f) return;
        m_foodRegenTimer = 0f;
        float regen = 0f;
        foreach (Food food in m_foods) regen += food.m_item.m_shared.m_foodRegen;
        if (regen <= 0f) return;
        float multiplier = 1f;
        GetSEMan().ModifyHealthRegen(ref multiplier);
        Heal(regen * multiplier, true);
    }
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr) { hp = 0f; stamina = 0f; eitr = 0f; foreach (Food food in GetFoods()) { hp += food.m_health; stamina += food.m_stamina; eitr += food.m_eitr; } }
    public void SetSleeping(bool sleep) => m_sleeping = sleep;
    /// <summary>A hit wears each equipped item that has durability by the hit's damage.</summary>
    public void DamageArmorDurability(HitData hit)
    {
        float loss = hit.GetTotalDamage();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            if (item.m_equipped && item.m_shared.m_useDurability) item.m_durability = Mathf.Max(0f, item.m_durability - loss);
    }
}
