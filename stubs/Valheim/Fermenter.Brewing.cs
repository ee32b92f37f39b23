// Stand-in for the game's Fermenter brewing: adding a brew base keeps its item's hash as the content and
// the start time in the ZDO (its routed RPC_AddItem too); the hover names the barrel and its state.
using System;
using UnityEngine;

public partial class Fermenter
{
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<int, bool>("RPC_AddItem", RPC_AddItem);
    }

    /// <summary>Puts a brew base in an empty barrel and starts fermenting it.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (m_nview == null || !m_nview.IsValid() || m_nview.GetZDO().GetInt(ZDOVars.s_content, 0) != 0) return false;
        m_nview.GetZDO().Set(ZDOVars.s_content, item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : item.m_shared.m_name.GetStableHashCode());
        m_nview.GetZDO().Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
        return true;
    }
}
