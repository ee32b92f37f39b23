// Stand-in for the game's Floating: an object with a collider that bobs at the water level in its zone.
using UnityEngine;

public partial class Floating
{
    private ZNetView m_nview;
    private Collider m_collider;
    public float m_waterLevelOffset;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_collider = GetComponentInChildren<Collider>();
    }

    public bool IsInWater() => m_collider.bounds.min.y < GetWaterLevel(transform.position, ref s_noWater);
    private static WaterVolume s_noWater;
}
