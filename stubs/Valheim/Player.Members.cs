// Stand-in for the game's Player: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Player
{
    public void SetSelectedPiece(Piece piece)
    {
        if (m_buildPieces != null && m_buildPieces.GetPieceIndex(piece, out Vector2Int index, out _)) SetSelectedPiece(index.x);
    }
    /// <summary>Whether the bag holds what a recipe needs for that many crafts at that quality.</summary>
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (recipe == null) return false;
        if (NoCostCheat()) return true;
        foreach (Piece.Requirement req in recipe.m_resources ?? new Piece.Requirement[0])
        {
            if (req?.m_resItem == null) continue;
            if (GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(qualityLevel) * amount) return false;
        }
        return true;
    }
    public void AddEitr(object p0) {  }
    public void ClearFood() {  }
    public Vector3 GetAimDir(Vector3 p0) {  return default; }
    public static List<Player> GetAllPlayers() => new List<Player>(UnityEngine.Object.FindObjectsOfType<Player>());
    public ItemDrop.ItemData GetAmmoItem() {  return default; }
    public float GetAttackDrawPercentage() {  return default; }
    public Vector3 GetCenterPoint() {  return default; }
    public static Player GetClosestPlayer(Vector3 position, float maxRange)
    {
        Player best = null;
        float bestDistance = maxRange;
        foreach (Player p in GetAllPlayers())
        {
            float d = Vector3.Distance(p.transform.position, position);
            if (d <= bestDistance) { best = p; bestDistance = d; }
        }
        return best;
    }
    public CapsuleCollider GetCollider() {  return default; }
    public Ship GetControlledShip() {  return default; }
    public CraftingStation GetCurrentCraftingStation() {  return default; }
    public ItemDrop.ItemData GetCurrentWeapon() {  return default; }
    public object GetDoodadController() {  return default; }
    public float GetEitr() {  return default; }
    public float GetEquipmentAttackStaminaModifier() {  return default; }
    public float GetEquipmentHomeItemModifier() {  return default; }
    public float GetEquipmentSwimStaminaModifier() {  return default; }
    public List<Player.Food> GetFoods() { return new List<Player.Food>(); }
    public Vector3 GetHeadPoint() {  return default; }
    public Piece GetHoveringPiece() {  return default; }
    public Vector3 GetLookDir() {  return default; }
    public float GetMaxCarryWeight() {  return default; }
    public object GetMaxEitr() {  return default; }
    public float GetMaxStamina() {  return default; }
    public float GetRandomSkillFactor(object skillType) {  return default; }
    public SEMan GetSEMan() {  return default; }
    public float GetSkillFactor(object skillType) {  return default; }
    public VisEquipment GetVisEquipment() {  return default; }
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
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public Transform m_eye;
    public float m_maxPlaceDistance;
    public float m_swimDepth;
    public float m_swimSpeed;
    public float m_swimStaminaDrainMaxSkill;
    public float m_swimStaminaDrainMinSkill;
    public bool PlacementCostDisabled;
    public void RaiseSkill(object packhorse, float p1) {  }
    public ItemDrop.ItemData RightItem;
    public void SetGhostMode(object p0) {  }
    public void SetGodMode(object p0) {  }
    public void ToggleDebugFly() {  }
    public void ToggleNoPlacementCost() {  }
}

public partial class Player
{
    public void TeleportTo(Vector3 to, Quaternion rotation, bool p2) {  }
}
