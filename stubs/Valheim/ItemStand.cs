// Stand-in for the game's ItemStand (an item stand or a weapon rack) and ArmorStand: what each holds is kept in its
// ZDO, the prefab name under "item" (a slot of an armour stand under "<slot>_item") and the rest of the item as
// ItemDrop keeps it there; a stand (or slot) takes the item types it lists, any item when it lists none.
using System.Collections.Generic;
using UnityEngine;

public partial class ItemStand : MonoBehaviour
{
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();

    public string GetAttachedItem() => GetComponent<ZNetView>() is ZNetView view && view.IsValid() ? view.GetZDO().GetString("item", "") : "";
    public bool CanAttach(ItemDrop.ItemData item) => m_supportedTypes.Count == 0 || m_supportedTypes.Contains(item.m_shared.m_itemType);
}

public partial class ArmorStand : MonoBehaviour
{
    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();

    public string GetAttachedItem(int index) => GetComponent<ZNetView>() is ZNetView view && view.IsValid() ? view.GetZDO().GetString(index + "_item", "") : "";

    public partial class ArmorStandSlot
    {
        public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    }
}
