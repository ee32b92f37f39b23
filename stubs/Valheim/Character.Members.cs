// Stand-in for the game's Character: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Character
{
    public static List<Character> GetAllCharacters() => new List<Character>(UnityEngine.Object.FindObjectsOfType<Character>());
    public BaseAI GetBaseAI() {  return default; }
    public Vector3 GetCenterPoint() {  return default; }
    public Vector3 GetEyePoint() {  return default; }
    public float GetHealthPercentage() {  return default; }
    public int GetLevel() {  return default; }
    public float GetRadius() {  return default; }
    public float GetRandomSkillFactor(object skillType) {  return default; }
    public Vector3 GetTopPoint() {  return default; }
    public ZSyncAnimation GetZAnim() {  return default; }
    public void Heal(float p0, bool p1) {  }
    public bool InAttack() {  return default; }
    public bool InDodge() {  return default; }
    public bool InGodMode() {  return default; }
    public bool InPlaceMode() {  return default; }
    public bool IsCrouching() {  return default; }
    public bool IsOnGround() {  return default; }
    public bool IsSwimming() {  return default; }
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
    public void RaiseSkill(Skills.SkillType farming, float p1) {  }
    public void SetLevel(object stars) {  }
    public void SetMaxHealth(float p0) {  }
    public void SetWalk(bool p0) {  }
}

public partial class Character
{
    public Vector3 GetVelocity() {  return default; }
    public void Jump(bool p0) {  }
}
