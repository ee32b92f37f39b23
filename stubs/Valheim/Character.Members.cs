// Stand-in for the game's Character: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Character
{
    public static List<Character> GetAllCharacters() => new List<Character>(UnityEngine.Object.FindObjectsOfType<Character>());
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    /// <summary>The eye: a player's eye transform where it has one, else 1.6 m above the feet.</summary>
    public Vector3 GetEyePoint() => this is Player player && player.m_eye != null ? player.m_eye.position : transform.position + Vector3.up * 1.6f;
    public float GetHealthPercentage() => GetMaxHealth() > 0f ? GetHealth() / GetMaxHealth() : 0f;
    public int GetLevel() => m_level;
    /// <summary>How much of a blow the character's skill lets through: a creature's is whole.</summary>
    public virtual float GetRandomSkillFactor(Skills.SkillType skillType) => 1f;
    /// <summary>The top of its head: the top of its capsule where it has one, else two metres above the feet.</summary>
    public Vector3 GetTopPoint() { CapsuleCollider capsule = GetComponent<CapsuleCollider>(); return transform.position + Vector3.up * (capsule != null && capsule.height > 0f ? capsule.center.y + capsule.height / 2f : 2f); }
    public ZSyncAnimation GetZAnim() => GetComponent<ZSyncAnimation>();
    public void Heal(float p0, bool p1) { if (!IsDead()) SetHealth(Mathf.Min(GetHealth() + p0, GetMaxHealth())); }
    public virtual bool InAttack() => false;
    public bool InDodge() {  return default; }
    public virtual bool InGodMode() => false;
    public virtual bool InPlaceMode() => false;
    public virtual bool IsCrouching() => false;
    public bool IsOnGround() => !IsSwimming();
    public bool IsSwimming() => m_swimTimer < 0.5f;
    public string m_group;
    public object m_jumpForce;
    public float m_jumpForceForward;
    public Action m_onDeath;
    public float m_runSpeed;
    public float m_runTurnSpeed;
    public float m_speed;
    public bool m_tolerateFire;
    public float m_turnSpeed;
    public float m_walkSpeed;
    public void Message(MessageHud.MessageType p0, string text, int p2 = default, object p3 = default, bool p4 = default) { if (this == Player.m_localPlayer) MessageHud.instance?.ShowMessage(p0, text, p2); }
    /// <summary>A player's skill rises (a creature has none).</summary>
    public void RaiseSkill(Skills.SkillType farming, float p1) { if (this is Player player) player.GetSkills()?.RaiseSkill(farming, p1); }
    public void SetLevel(int level) => m_level = level;
    public void SetMaxHealth(float p0) { m_health = p0; if (GetHealth() > p0) SetHealth(p0); }
    public void SetWalk(bool p0) {  }
}

public partial class Character
{
    public Vector3 GetVelocity() => m_currentVel;
    public void Jump(bool p0) {  }
}
