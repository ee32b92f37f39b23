// Stand-in for the game's WearNTear: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class WearNTear
{
    public static List<WearNTear> GetAllInstances() => s_allInstances;
    public float GetHealthPercentage() => m_health > 0f ? Mathf.Clamp01(GetHealth() / m_health) : 1f;
    /// <summary>Rain falls on the piece: the weather is wet and nothing solid is straight above it (looked at every two seconds).</summary>
    public bool IsWet() => EnvMan.instance != null && EnvMan.instance.IsWet() && !HaveRoof();
    private bool m_haveRoof;
    private float m_roofCheckAt = -1f;
    private bool HaveRoof()
    {
        if (m_roofCheckAt >= 0f && Time.time < m_roofCheckAt) return m_haveRoof;
        m_roofCheckAt = Time.time + 2f;
        return m_haveRoof = Cover.Roofed(transform.position);
    }
    public GameObject m_broken;
    public WearNTear.MaterialType m_materialType;
    public GameObject m_new;
    public Action m_onDestroyed;
    public Renderer m_snow;
    public Renderer m_snowBroken;
    public Renderer m_snowWorn;
    public bool m_supports;
    public GameObject m_worn;
    /// <summary>Mends a damaged piece to full health; false when it had nothing to mend.</summary>
    public bool Repair()
    {
        if (m_nview == null || !m_nview.IsValid() || GetHealth() >= m_health) return false;
        m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        return true;
    }
}
