// Stand-in for the game's Growup: a young creature that turns into its grown prefab once its grow time
// has passed since it was spawned (the spawn time is kept in its ZDO).
using System;
using UnityEngine;

public partial class Growup
{
    private ZNetView m_nview;

    private void Start()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L) == 0L)
            m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
    }

    public double GetTimeSinceSpawned()
    {
        long spawned = m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
        return (ZNet.instance.GetTime() - new DateTime(spawned)).TotalSeconds;
    }
}
