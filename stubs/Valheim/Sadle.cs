// Stand-in for the game's Sadle: Sadle, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Sadle : MonoBehaviour { }

public partial class Sadle
{
    public Character GetCharacter() => GetComponentInParent<Character>();
    public object m_attachAnimation;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset;
    public object m_drownEffects;
    public object m_hoverText;
    public float m_maxStamina;
    public object m_maxUseRange;
    public object m_mountIcon;
    public float m_runStaminaDrain;
    public float m_staminaRegen;
    public float m_staminaRegenHungry;
    public float m_swimStaminaDrain;
}

public partial class Sadle
{
    /// <summary>
    /// This stub keeps stamina in a field, while the game reads it from the mount's ZDO.
    /// </summary>
    public float GetStamina() => m_stamina < 0f ? m_maxStamina : m_stamina;
}
