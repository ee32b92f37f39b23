// Stand-in for the game's Procreation: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Procreation
{
    /// <summary>With room for more of its kind, the creature becomes pregnant; a due pregnancy gives birth.</summary>
    public void Procreate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (IsPregnant())
        {
            if (!IsDue()) return;
            m_nview.GetZDO().Set(ZDOVars.s_pregnant, 0L);
            if (m_offspring != null) UnityEngine.Object.Instantiate(m_offspring, transform.position + transform.forward, Quaternion.identity);
            return;
        }
        if (CountNearby() >= m_maxCreatures) return;
        MakePregnant();
    }

    public bool IsDue()
    {
        long pregnant = m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L);
        return pregnant != 0L && (ZNet.instance.GetTime() - new DateTime(pregnant)).TotalSeconds > m_pregnancyDuration;
    }
}
