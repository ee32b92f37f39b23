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
        return HaveRequirementItems(recipe, discover, qualityLevel, amount);
    }
    public void AddEitr(float v) => m_eitr = Mathf.Min(GetMaxEitr(), m_eitr + v);
    public void ClearFood() => m_foods.Clear();
    public Vector3 GetAimDir(Vector3 p0) => GetLookDir();
    public static List<Player> GetAllPlayers() => new List<Player>(UnityEngine.Object.FindObjectsOfType<Player>());
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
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
    public CapsuleCollider GetCollider() => GetComponent<CapsuleCollider>();
    public Ship GetControlledShip() => m_controlledShip;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public object GetDoodadController() => m_doodadController;
    public float GetEitr() => m_eitr;
    public float GetEquipmentAttackStaminaModifier() {  return default; }
    public float GetEquipmentHomeItemModifier() {  return default; }
    /// <summary>The worn items' swim stamina modifiers, summed.</summary>
    public float GetEquipmentSwimStaminaModifier()
    {
        float sum = 0f;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) if (item.m_equipped) sum += item.m_shared.m_swimStaminaModifier;
        return sum;
    }
    public List<Player.Food> GetFoods() => m_foods;
    public Vector3 GetHeadPoint() => GetEyePoint();
    /// <summary>In build mode, the piece the player looks at.</summary>
    public Piece GetHoveringPiece() => InPlaceMode() && m_hovering != null ? m_hovering.GetComponentInParent<Piece>() : null;
    /// <summary>Where the player looks: the way it faces (the camera looks the same way).</summary>
    public Vector3 GetLookDir() => transform.forward;
    public float GetMaxCarryWeight() { float limit = m_maxCarryWeight; GetSEMan().ModifyMaxCarryWeight(m_maxCarryWeight, ref limit); return limit; }
    public float GetMaxEitr() => m_maxEitr;
    public float GetMaxStamina() => m_maxStamina;
    /// <summary>How much of a blow the player's skill lets through: from 0.4 untrained up to whole at the top level.</summary>
    public override float GetRandomSkillFactor(Skills.SkillType skillType) => Mathf.Lerp(0.4f, 1f, m_skills != null ? m_skills.GetSkillFactor(skillType) : 0f);
    public SEMan GetSEMan() => m_seman ??= new SEMan(this);
    public float GetSkillFactor(object skillType) => m_skills != null ? m_skills.GetSkillFactor((Skills.SkillType)skillType) : 0f;
    public bool HaveEitr(float cost = 0f) => m_eitr >= cost;
    public void Heal(float hp, bool showText) => SetHealth(Mathf.Min(GetMaxHealth(), GetHealth() + hp));
    public bool InBed() => m_attachedToBed && IsAttached();
    public bool InGhostMode() => m_ghostMode;
    public override bool InGodMode() => m_godMode;
    /// <summary>The player is in its intro from its making until it has spawned in the world.</summary>
    public bool InIntro() => !m_spawned;
    /// <summary>The local player blocks while the block button is held, outside build mode.</summary>
    public bool IsBlocking() => TakeInput() && !InPlaceMode() && ZInput.GetButton("Block");
    public override bool IsCrouching() => m_crouchToggled;
    public bool IsEncumbered() => GetInventory().GetTotalWeight() > GetMaxCarryWeight();
    public bool IsFlying() => m_debugFly;
    public bool IsOnGround() => !IsSwimming() && !m_debugFly;
    public bool IsRecipeKnown(string item) => m_knownRecipes.Contains(item);
    public bool IsRiding() => m_doodadController is Sadle;
    public bool IsRunning() {  return default; }
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public Transform m_eye;
    public float m_maxPlaceDistance = 5f;
    public float m_swimDepth;
    public float m_swimSpeed;
    public float m_swimStaminaDrainMaxSkill;
    public float m_swimStaminaDrainMinSkill;
    public bool PlacementCostDisabled;
    public void RaiseSkill(object packhorse, float p1) => m_skills?.RaiseSkill((Skills.SkillType)packhorse, p1);
    public void SetGhostMode(bool ghost) => m_ghostMode = ghost;
    public void SetGodMode(bool god) => m_godMode = god;
    public void ToggleDebugFly() => m_debugFly = !m_debugFly;
    public void ToggleNoPlacementCost() => m_noPlacementCost = !m_noPlacementCost;
}

public partial class Player
{
    public void TeleportTo(Vector3 to, Quaternion rotation, bool p2) { transform.position = to; transform.rotation = rotation; }
}
