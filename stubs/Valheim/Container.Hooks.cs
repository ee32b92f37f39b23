// Stand-in for the game's Container: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Container
{
    public void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        GetInventory();
    }
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    public string GetHoverName() => Localization.instance.Localize(m_name);
    public DropTable m_defaultItems = new DropTable();
    /// <summary>Fills the chest with a roll of its default items.</summary>
    public void AddDefaultItems() { foreach (ItemDrop.ItemData item in m_defaultItems.GetDropListItems()) GetInventory().AddItem(item); }
}
