// Stand-in for the game's EffectList: EffectList, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class EffectList { }

public partial class EffectList
{
    /// <summary>Places each enabled effect prefab at the point, under the parent when one is given.</summary>
    public GameObject[] Create(Vector3 position, Quaternion rotation, Transform parent = null, float scale = 1f, int variant = -1, ZDOID owner = default)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs ?? new EffectData[0])
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, position, rotation);
            if (parent != null && effect.m_attach) go.transform.SetParent(parent);
            if (effect.m_scale) go.transform.localScale = go.transform.localScale * scale;
            made.Add(go);
        }
        return made.ToArray();
    }
    public EffectList.EffectData[] m_effectPrefabs = new EffectList.EffectData[0];
}

public partial class EffectList
{
    public partial class EffectData
    {
        public int m_variant;
    }
}
