// Stand-in for the game's Vagon weight: every physics step its body's mass is its own plus what its load weighs,
// times the cart's share for items.
using UnityEngine;

public partial class Vagon
{
    public float m_baseMass = 20f;
    public float m_itemWeightMassFactor = 1f;
    public Rigidbody m_body;
    public Container m_container;

    private void FixedUpdate() => UpdateMass();

    private void UpdateMass()
    {
        if (m_body == null) m_body = GetComponent<Rigidbody>();
        if (m_body == null) return;
        m_body.mass = m_baseMass + (m_container != null ? m_container.GetInventory().GetTotalWeight() * m_itemWeightMassFactor : 0f);
    }
}
