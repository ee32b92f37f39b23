// Stand-in for the game's Growup: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Growup
{
    /// <summary>Grown up: the grown prefab takes the young one's place.</summary>
    public void GrowUpdate()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_grownPrefab == null) return;
        if (GetTimeSinceSpawned() <= m_growTime) return;
        UnityEngine.Object.Instantiate(m_grownPrefab, transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}
