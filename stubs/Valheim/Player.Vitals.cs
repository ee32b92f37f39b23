// Stand-in for the game's Player vitals: the foods eaten (their health, stamina and eitr raise the
// maximums, their regen heals every 10 s), eitr, sleeping, the status effects and the dodge.
using System.Collections.Generic;
using UnityEngine;

public partial class Player
{
    public float m_baseHP = 25f;
    public float m_baseStamina = 100f;
    private readonly List<Food> m_foods = new List<Food>();
    private float m_foodRegenTimer;
    private bool m_sleeping;
    private float m_eitr;
    private float m_maxEitr;
    private SEMan m_seman;
    private Vector3 m_queuedDodgeDir;
    /// <summary>Dodges started (the stand-in has no animator to play them).</summary>
    public int m_dodges;

    /// <summary>Eats a food: it counts toward the maximums from the next food update.</summary>
    public bool EatFood(ItemDrop.ItemData item)
    {
        m_foods.Add(new Food { m_name = item.m_shared.m_name, m_item = item, m_time = item.m_shared.m_foodBurnTime, m_health = item.m_shared.m_food });
        return true;
    }

    public bool IsSleeping() => m_sleeping;
    public Vector3 GetQueuedDodgeDir() => m_queuedDodgeDir;

    private void Dodge(Vector3 dodgeDir)
    {
        m_queuedDodgeDir = dodgeDir;
        m_dodges++;
    }
}
