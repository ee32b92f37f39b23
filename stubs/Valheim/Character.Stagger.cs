// Stand-in for the game's Character stagger: each blow adds its damage times its stagger multiplier; once that passes
// half the character's max health, the character staggers for a second and the count starts over.
using UnityEngine;

public partial class Character
{
    private const float StaggerShare = 0.5f;
    private const float StaggerSeconds = 1f;
    private float m_staggerDamage;
    private float m_staggerUntil = -1f;

    public bool IsStaggering() => Time.time < m_staggerUntil;

    /// <summary>Adds a blow's stagger; true when it makes the character stagger.</summary>
    public bool AddStaggerDamage(float damage = 0f, Vector3 forceDirection = default)
    {
        m_staggerDamage += damage;
        if (m_staggerDamage < GetMaxHealth() * StaggerShare) return false;
        m_staggerDamage = 0f;
        m_staggerUntil = Time.time + StaggerSeconds;
        return true;
    }
}
