// Stand-in for the game's ZNetScene: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetScene
{
    /// <summary>Destroys the objects whose world entries are gone.</summary>
    public void RemoveObjects()
    {
        foreach (KeyValuePair<ZDO, ZNetView> entry in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            if (entry.Value.GetZDO().IsValid()) continue;
            m_instances.Remove(entry.Key);
            UnityEngine.Object.Destroy(entry.Value.gameObject);
        }
    }
}
