// Stand-in for the game's MonsterAI: MonsterAI, with the members the mods call. It holds what it follows and what it
// is after (the private target fields the mods write by name), sees within its view range, and is tamed by MakeTame.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class MonsterAI : BaseAI { }

public partial class MonsterAI
{
    private Character m_targetCreature;
    private StaticTarget m_targetStatic;
    private Vector3 m_lastKnownTargetPos;
    private bool m_beenAtLastPos;
    private GameObject m_follow;

    public bool CanSeeTarget(Character target) => target != null && Vector3.Distance(target.transform.position, transform.position) <= Mathf.Max(m_viewRange, m_alertRange);
    public bool CanUseAttack(ItemDrop.ItemData weapon) => weapon != null;
    public GameObject GetFollowTarget() => m_follow;
    public Character GetTargetCreature() => m_targetCreature;

    /// <summary>Whether the point lies within the angle of where it faces (behind it when inverted).</summary>
    public bool IsLookingAt(Vector3 position, float aiAttackMaxAngle, bool aiInvertAngleCheck)
    {
        Vector3 dir = position - transform.position;
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.0001f) return true;
        float angle = Vector3.Angle(transform.forward, dir);
        return aiInvertAngleCheck ? angle > 180f - aiAttackMaxAngle : angle < aiAttackMaxAngle;
    }

    public float m_alertRange;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public bool m_fleeIfHurtWhenTargetCantBeReached;
    public float m_fleeIfLowHealth;
    public float m_hearRange;
    public float m_viewRange;

    public void MakeTame()
    {
        if (m_character != null) m_character.m_tamed = true;
    }

    public void SetFollowTarget(GameObject gameObject) => m_follow = gameObject;
}
