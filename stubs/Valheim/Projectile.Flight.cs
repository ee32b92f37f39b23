// Stand-in for the game's Projectile in flight: its owner, weapon and ammunition, whether it has struck, the hash of the
// status effect it carries, and how many times that effect landed (the stand-in's characters keep no effects of their
// own). Each fixed step it falls by its gravity, slows by its drag and moves on; the first thing on its way is hit: a
// character it may hit (its body from the feet up, as wide as its radius), a solid collider's box, the ground, or
// (when it can hit water) the sea. Its time up, it is gone.
using UnityEngine;

public partial class Projectile
{
    /// <summary>What a projectile tells its hook when it hits: the collider (none for ground or water), the point, water.</summary>
    public delegate void OnProjectileHit(Collider collider, Vector3 hitPoint, bool water);

    private bool m_didHit;
    private int m_statusEffectHash;
    public int m_statusEffectsApplied;
    private Character m_owner;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammo;
    private float m_age;

    public bool HasHit() => m_didHit;

    private void Awake()
    {
        if (!string.IsNullOrEmpty(m_statusEffect)) m_statusEffectHash = m_statusEffect.GetStableHashCode();
    }

    private void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.fixedDeltaTime;
        m_age += dt;
        if (m_ttl > 0f && m_age > m_ttl)
        {
            if (m_spawnOnTtl) OnHit(null, transform.position);
            else Gone();
            return;
        }
        m_vel += Vector3.down * (m_gravity * dt);
        m_vel -= m_vel * Mathf.Clamp01(m_drag * dt);
        Vector3 from = transform.position, step = m_vel * dt;
        if (step.sqrMagnitude < 1e-10f) return;
        if (FirstOnTheWay(from, step, out Collider met, out float along, out bool water))
        {
            Vector3 point = from + step * along;
            transform.position = point;
            OnHit(met, point, water);
            return;
        }
        transform.position = from + step;
        if (step.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(step);
    }

    /// <summary>The nearest thing the step meets, as a share of the step.</summary>
    private bool FirstOnTheWay(Vector3 from, Vector3 step, out Collider met, out float along, out bool water)
    {
        met = null;
        water = false;
        along = float.MaxValue;
        float length = step.magnitude;
        Vector3 dir = step / length;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c.IsDead() || !IsValidTarget(c)) continue;
            Vector3 feet = c.transform.position, top = c.GetTopPoint();
            float t = ClosestAlong(from, step, feet, top);
            Vector3 onBody = feet + Vector3.Project(from + step * t - feet, top - feet);
            if (Vector3.Distance(from + step * t, onBody) <= c.GetRadius() + m_rayRadius && t < along)
            {
                along = t;
                met = c.GetComponentInChildren<Collider>();
            }
        }
        int solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        if (Physics.Raycast(from, dir, out RaycastHit hit, length + m_rayRadius, solid) && hit.collider.GetComponentInParent<Character>() == null
            && !hit.collider.transform.IsChildOf(transform) && hit.distance / length < along)
        {
            along = Mathf.Min(1f, hit.distance / length);
            met = hit.collider;
        }
        Vector3 to = from + step;
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(to) : float.MinValue;
        if (to.y < ground && 1f < along) { along = 1f; met = null; }
        if (m_canHitWater && to.y < Floating.GetLiquidLevel(to) && 1f < along) { along = 1f; met = null; water = true; }
        return along <= 1f;
    }

    /// <summary>Where along the step (0..1) it passes closest to the segment a..b.</summary>
    private static float ClosestAlong(Vector3 from, Vector3 step, Vector3 a, Vector3 b)
    {
        Vector3 body = b - a, r = from - a;
        float ss = Vector3.Dot(step, step), sb = Vector3.Dot(step, body), bb = Vector3.Dot(body, body);
        float sr = Vector3.Dot(step, r), br = Vector3.Dot(body, r);
        float denominator = ss * bb - sb * sb;
        float t = denominator > 1e-8f ? (sb * br - bb * sr) / denominator : -sr / Mathf.Max(ss, 1e-8f);
        return Mathf.Clamp01(t);
    }

    private void Gone()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}
