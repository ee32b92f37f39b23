// Stand-in for the game's Player: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Player
{
    public void OnSpawned() { }
    public void SetControls(bool secondaryAttack, bool secondaryAttackHold) { }
    public void UseEitr(float v) { }
    public void FixedUpdate() { }
    public bool CanConsumeItem() => default;
    public void ToggleEquipped(ItemDrop.ItemData item) { }
    public void UpdateActionQueue() { }
    public void EquipInventoryItems() { }
    public void Repair(ItemDrop.ItemData toolItem) { }
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount) => default;
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, int amount, int extraAmount, int craftMultiplier) => default;
    public void UpdateFood(float dt, bool forceUpdate) { }
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr) { hp = 0f; stamina = 0f; eitr = 0f; foreach (Food food in GetFoods()) { hp += food.m_health; stamina += food.m_stamina; eitr += food.m_eitr; } }
    public void SetSleeping(bool sleep) { }
    public void DamageArmorDurability() { }
}
