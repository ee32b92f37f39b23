// Stand-in for the game's Tameable while taming: the time left, kept in the creature's ZDO, which each
// fed moment takes down until the creature is tame.
using UnityEngine;

public partial class Tameable
{
    private ZNetView m_nview;
    private Character m_character;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    public float GetRemainingTime() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime) : m_tamingTime;

    public void Tame()
    {
        if (m_character != null) m_character.m_tamed = true;
    }
}
