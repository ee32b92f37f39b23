// Stand-in for the game's ItemDrop lying in the world: every live drop in s_instances, and its age from the
// spawn time kept in its ZDO (set by its owner the first time it is enabled).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ItemDrop
{
    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    private void OnEnable()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        if (!s_instances.Contains(this)) s_instances.Add(this);
        if (view.IsOwner() && view.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L) == 0L && ZNet.instance != null)
            view.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
    }

    private void OnDisable() => s_instances.Remove(this);

    /// <summary>Seconds since the drop came into the world.</summary>
    public double GetTimeSinceSpawned()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || ZNet.instance == null) return 0.0;
        long spawned = view.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L);
        return spawned == 0L ? 0.0 : (ZNet.instance.GetTime() - new DateTime(spawned)).TotalSeconds;
    }
}
