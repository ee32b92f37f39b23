// Stand-in for the game's Procreation: a tame creature that, with room in the pen (fewer than the cap of
// its kind within the check range), becomes pregnant and gives birth once the pregnancy has lasted.
using System;
using UnityEngine;

public partial class Procreation
{
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public bool IsPregnant() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L) != 0L;

    public void MakePregnant() => m_nview.GetZDO().Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks);

    /// <summary>The creatures of its kind and its offspring's within the total check range.</summary>
    public int CountNearby()
    {
        string own = Utils.GetPrefabName(gameObject);
        string young = m_offspring != null ? m_offspring.name : null;
        int count = 0;
        foreach (Character c in Character.GetAllCharacters())
        {
            string name = Utils.GetPrefabName(c.gameObject);
            if ((name == own || name == young) && Vector3.Distance(c.transform.position, transform.position) <= m_totalCheckRange) count++;
        }
        return count;
    }
}
