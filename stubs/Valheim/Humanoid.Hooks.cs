// Stand-in for the game's Humanoid: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Humanoid
{
    public bool BlockAttack(HitData p0, Character attacker) => default;
    public void EquipBestWeapon(Character targetCreature, StaticTarget targetStatic) { }
    public void OnRagdollCreated(Ragdoll ragdoll) { }
    public void CustomFixedUpdate() { }
    public void Start() { }
    public void UpdateEquipment() { }
    public void SetupAnimationState() { }
    public void ShowHandItems(bool onlyRightHand, bool animation) { }
}
