// Stand-in for the game's Pickable: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Pickable
{
    public bool CanBePicked() => !m_picked && GetEnabled == 1;
    public string GetHoverName() => !string.IsNullOrEmpty(m_overrideName) ? m_overrideName : m_itemPrefab != null && m_itemPrefab.GetComponent<ItemDrop>() != null ? m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : Utils.GetPrefabName(gameObject);
    public string m_overrideName;
}
