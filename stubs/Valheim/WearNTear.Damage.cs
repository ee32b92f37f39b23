// Stand-in for the game's WearNTear hits and support. A hit is applied by the piece's owner (RPC_Damage), and a piece
// left with no health is destroyed. A piece that takes part in support (m_supports) works its support out once a
// second from its material's properties: its most where it stands on the ground, else the best a touching piece
// beside or under it (also taking part) passes on, less the share its own material loses over the step (its
// vertical loss from a piece under it, its horizontal loss from one beside it); below its material's least it breaks.
using UnityEngine;

public partial class WearNTear : IDestructible
{
    private float m_nextSupport = -1f;

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) RPC_Damage(ZNet.GetUID(), hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || GetHealth() <= 0f) return;
        ApplyDamage(hit.GetTotalDamage());
        if (GetHealth() <= 0f) Destroy(hit);
    }

    /// <summary>The stand-in's own numbers: the most support, the least before it breaks, and the share lost a step.</summary>
    private void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        (maxSupport, minSupport, horizontalLoss, verticalLoss) = m_materialType switch
        {
            MaterialType.Stone => (1000f, 100f, 0.5f, 0.25f),
            MaterialType.Iron => (1500f, 20f, 0.3f, 0.2f),
            MaterialType.HardWood => (140f, 10f, 0.4f, 0.2f),
            MaterialType.Marble => (1500f, 100f, 0.4f, 0.2f),
            MaterialType.Ashstone => (2000f, 100f, 0.4f, 0.2f),
            MaterialType.Ancient => (5000f, 50f, 0.2f, 0.1f),
            _ => (100f, 10f, 0.5f, 0.25f),
        };
    }

    private void UpdateSupport(float time)
    {
        if (!m_supports || time < m_nextSupport) return;
        if (m_nextSupport < 0f) { m_nextSupport = time + 1f; return; }
        m_nextSupport = time + 1f;
        Collider own = GetComponentInChildren<Collider>();
        if (own == null) return;
        GetMaterialProperties(out float max, out float min, out float horizontal, out float vertical);
        m_maxSupport = max;
        Bounds box = own.bounds;
        float best = Heightmap.GetHeight(box.center, out float ground) && box.min.y <= ground + 0.1f ? max : 0f;
        foreach (WearNTear other in s_allInstances)
        {
            Collider theirs = other != this && other.m_supports ? other.GetComponentInChildren<Collider>() : null;
            if (theirs == null) continue;
            Bounds near = theirs.bounds;
            // Touching: the boxes overlap across two axes and meet (within 5 cm) on the third; not an edge or corner.
            int overlaps = 0;
            bool apart = false;
            for (int axis = 0; axis < 3; axis++)
            {
                float gap = Mathf.Max(near.min[axis] - box.max[axis], box.min[axis] - near.max[axis]);
                if (gap < -0.05f) overlaps++;
                else if (gap > 0.05f) apart = true;
            }
            if (apart || overlaps < 2 || near.min.y >= box.max.y - 0.05f) continue;
            float loss = near.max.y <= box.min.y + 0.05f ? vertical : horizontal;
            best = Mathf.Max(best, other.m_support * (1f - loss));
        }
        m_support = Mathf.Min(best, max);
        if (m_support < min) Destroy();
    }
}
