// Stand-in for the game's Projectile state: whether it has struck, the hash of the status effect it
// carries, and how many times that effect landed (the stand-in's characters keep no effects of their own).
public partial class Projectile
{
    private bool m_didHit;
    private int m_statusEffectHash;
    public int m_statusEffectsApplied;

    public bool HasHit() => m_didHit;

    private void Awake()
    {
        if (!string.IsNullOrEmpty(m_statusEffect)) m_statusEffectHash = m_statusEffect.GetStableHashCode();
    }
}
