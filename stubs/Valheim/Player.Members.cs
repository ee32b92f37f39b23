// Stand-in for the game's Player: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Player
{
    public void AddEitr(object p0) {  }
    public static object CanConsumeItem;
    public void ClearFood() {  }
    public Vector3 GetAimDir(Vector3 p0) {  return default; }
    public static List<Player> GetAllPlayers() {  return default; }
    public ItemDrop.ItemData GetAmmoItem() {  return default; }
    public float GetAttackDrawPercentage() {  return default; }
    public Vector3 GetCenterPoint() {  return default; }
    public static Player GetClosestPlayer(Vector3 position, float p1) {  return default; }
    public CapsuleCollider GetCollider() {  return default; }
    public Ship GetControlledShip() {  return default; }
    public CraftingStation GetCurrentCraftingStation() {  return default; }
    public ItemDrop.ItemData GetCurrentWeapon() {  return default; }
    public object GetDoodadController() {  return default; }
    public float GetEitr() {  return default; }
    public float GetEquipmentAttackStaminaModifier() {  return default; }
    public float GetEquipmentHomeItemModifier() {  return default; }
    public float GetEquipmentSwimStaminaModifier() {  return default; }
    public List<Player.Food> GetFoods() {  return default; }
    public object GetHeadPoint() {  return default; }
    public object GetHoveringPiece() {  return default; }
    public Vector3 GetLookDir() {  return default; }
    public float GetMaxCarryWeight() {  return default; }
    public object GetMaxEitr() {  return default; }
    public float GetMaxStamina() {  return default; }
    public float GetRandomSkillFactor(object skillType) {  return default; }
    public object GetSEMan() {  return default; }
    public float GetSkillFactor(object skillType) {  return default; }
    public static object GetTotalFoodValue;
    public object GetVisEquipment() {  return default; }
    public bool HaveEitr(object cost) {  return default; }
    public bool HaveSeenTutorial(string p0) {  return default; }
    public void Heal(float pending, bool p1) {  }
    public bool InAttack() {  return default; }
    public bool InBed() {  return default; }
    public bool InGhostMode() {  return default; }
    public bool InGodMode() {  return default; }
    public bool InIntro() {  return default; }
    public bool IsBlocking() {  return default; }
    public bool IsCrouching() {  return default; }
    public bool IsEncumbered() {  return default; }
    public bool IsFlying() {  return default; }
    public bool IsOnGround() {  return default; }
    public bool IsRecipeKnown(string item) {  return default; }
    public bool IsRiding() {  return default; }
    public bool IsRunning() {  return default; }
    public bool IsStaggering() {  return default; }
    public ItemDrop.ItemData LeftItem;
    public object m_customData;
    public Transform m_eye;
    public float m_maxPlaceDistance;
    public float m_swimDepth;
    public float m_swimSpeed;
    public float m_swimStaminaDrainMaxSkill;
    public float m_swimStaminaDrainMinSkill;
    public static object OnSpawned;
    public bool PlacementCostDisabled;
    public void RaiseSkill(object packhorse, float p1) {  }
    public static object Repair;
    public ItemDrop.ItemData RightItem;
    public static object SetControls;
    public void SetGhostMode(object p0) {  }
    public void SetGodMode(object p0) {  }
    public static object SetSleeping;
    public void ToggleDebugFly() {  }
    public void ToggleNoPlacementCost() {  }
    public static object UpdateFood;
    public static void UseEitr(object cost) {  }
}
