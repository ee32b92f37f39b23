// Stand-in for the game's Humanoid: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Humanoid
{
    public bool BlockAttack(HitData p0, Character attacker) => default;
    public void EquipBestWeapon(Character targetCreature, StaticTarget targetStatic) => EquipBestFor(targetCreature);
    public void OnRagdollCreated(Ragdoll ragdoll) { }
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_currentAttack != null) m_currentAttack.Update(fixedDeltaTime);
    }
    /// <summary>The engine's fixed step runs the character's own (the player's runs it from Player.FixedUpdate).</summary>
    private void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);
    public void Start() { }
    /// <summary>While swimming the hand item is put away (it stays in the bag).</summary>
    public void UpdateEquipment()
    {
        if (IsSwimming() && !IsOnGround() && m_rightItem != null) UnequipItem(m_rightItem);
    }
    public void SetupAnimationState() { }
    public void ShowHandItems(bool onlyRightHand, bool animation) { }
}
