// Stand-in for the game's EffectList: EffectList, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class EffectList { }

public partial class EffectList
{
    public object Create(Vector3 start, Quaternion facing, object p2, float p3, int p4, ZDOID p5) {  return default; }
    public EffectList.EffectData[] m_effectPrefabs;
}

public partial class EffectList
{
    public partial class EffectData
    {
        public int m_variant;
    }
}
