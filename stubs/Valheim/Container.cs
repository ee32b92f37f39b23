// Stand-in for the game's Container: Container, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Container : MonoBehaviour { }

public partial class Container
{
    public Inventory GetInventory() => m_inventory ??= new Inventory(m_name, m_width > 0 ? m_width : 6, m_height > 0 ? m_height : 4);
    /// <summary>Open in this game's inventory window.</summary>
    public bool IsInUse() => InventoryGui.instance != null && InventoryGui.IsVisible() && InventoryGui.instance.IsContainerOpen(this);
    public bool IsOwner() { ZNetView view = GetComponent<ZNetView>(); return view != null && view.IsOwner(); }
    public bool m_checkGuardStone;
    public GameObject m_destroyedLootPrefab;
    public int m_height;
    public string m_name;
    public Container.PrivacySetting m_privacy;
    public ZNetView m_rootObjectOverride;
    public object m_wagon;
    public int m_width;
    public enum PrivacySetting { Private, Group, Public }
    /// <summary>Whether the player may open it: a private chest only its builder, any other anyone.</summary>
    private bool CheckAccess(long playerID)
    {
        if (m_privacy != PrivacySetting.Private) return true;
        Piece piece = GetComponent<Piece>();
        return piece != null && piece.GetCreator() == playerID;
    }
}
