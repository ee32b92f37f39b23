// Stand-in for the game's MonsterAI: MonsterAI, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class MonsterAI : BaseAI { }

public partial class MonsterAI
{
    public bool CanSeeTarget(Character target) {  return default; }
    public bool CanUseAttack(ItemDrop.ItemData weapon) {  return default; }
    public GameObject GetFollowTarget() {  return default; }
    public Character GetTargetCreature() {  return default; }
    public bool IsAlerted() {  return default; }
    public bool IsLookingAt(Vector3 position, object aiAttackMaxAngle, object aiInvertAngleCheck) {  return default; }
    public float m_alertRange;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public bool m_fleeIfHurtWhenTargetCantBeReached;
    public float m_fleeIfLowHealth;
    public float m_hearRange;
    public float m_viewRange;
    public void MakeTame() {  }
    public void MoveTowards(Vector3 backDir, bool p1) {  }
    public void SetFollowTarget(GameObject gameObject) {  }
    public void StopMoving() {  }
}
