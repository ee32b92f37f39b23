// Stand-in for the game's Humanoid trinket slot: a worn trinket (one at a time) and its look on the body, a lit copy
// of the item prefab's hip holder ("attach_Hips") hung under the character while it is worn.
using UnityEngine;

public partial class Humanoid
{
    private ItemDrop.ItemData m_trinketItem;
    private GameObject m_trinketInstance;

    private void EquipTrinket(ItemDrop.ItemData item)
    {
        if (m_trinketItem != null) UnequipTrinket();
        m_trinketItem = item;
        item.m_equipped = true;
        Transform hips = item.m_dropPrefab != null ? item.m_dropPrefab.transform.Find("attach_Hips") : null;
        if (hips == null) return;
        m_trinketInstance = Object.Instantiate(hips.gameObject, transform, false);
        m_trinketInstance.name = "attach_Hips";
        m_trinketInstance.SetActive(true);
    }

    private void UnequipTrinket()
    {
        if (m_trinketItem != null) m_trinketItem.m_equipped = false;
        m_trinketItem = null;
        if (m_trinketInstance != null) Object.Destroy(m_trinketInstance);
        m_trinketInstance = null;
    }
}
