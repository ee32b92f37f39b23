// Stand-in for the game's WearNTear health and support: the health is kept in the piece's ZDO (full when
// unset); support is what the piece has now against what its material can carry at most.
using System.Collections.Generic;
using UnityEngine;

public partial class WearNTear
{
    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    private ZNetView m_nview;
    private Piece m_piece;
    public float m_support = 100f;
    public float m_maxSupport = 100f;

    private void OnDestroy() => s_allInstances.Remove(this);

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    /// <summary>Takes damage off the piece's health.</summary>
    public void ApplyDamage(float damage)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Max(0f, GetHealth() - damage));
    }

    private float GetSupport() => m_support;
    private float GetMaxSupport() => m_maxSupport;
}
