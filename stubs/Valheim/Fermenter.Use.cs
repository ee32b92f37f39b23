// Stand-in for the game's Fermenter under the use key: a done barrel is tapped, its brew dropped above it. Every two
// seconds it looks at the cover above it: it has a roof when something solid is straight above, and it is exposed
// while less than half of the sky around is covered.
using System;
using UnityEngine;

public partial class Fermenter : Interactable
{
    private bool m_hasRoof;
    private bool m_exposed = true;
    private float m_coverCheckAt = -1f;

    private void Update()
    {
        if (m_coverCheckAt >= 0f && Time.time < m_coverCheckAt) return;
        m_coverCheckAt = Time.time + 2f;
        m_exposed = Cover.Over(transform.position, out m_hasRoof) < 0.5f;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        ZDO zdo = m_nview.GetZDO();
        int content = zdo.GetInt(ZDOVars.s_content, 0);
        long start = zdo.GetLong(ZDOVars.s_startTime, 0L);
        if (content == 0 || start == 0L || (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds <= m_fermentationDuration) return false;
        ItemConversion swap = m_conversion.Find(c => c?.m_from != null && c.m_from.gameObject.name.GetStableHashCode() == content);
        if (swap == null) return false;
        m_nview.ClaimOwnership();
        zdo.Set(ZDOVars.s_content, 0);
        zdo.Set(ZDOVars.s_startTime, 0L);
        for (int i = 0; i < swap.m_producedItems; i++)
            ItemDrop.OnCreateNew(Instantiate(swap.m_to.gameObject, transform.position + Vector3.up, Quaternion.identity));
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
