// Stand-in for the game's ObjectDB lookups by an item's shared data, and its terrain operations by
// prefab hash.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ObjectDB : MonoBehaviour
{
    private readonly Dictionary<ItemDrop.ItemData.SharedData, GameObject> m_itemByData = new Dictionary<ItemDrop.ItemData.SharedData, GameObject>();

    partial void RegisterData();

    /// <summary>Refills the shared-data map from m_items; UpdateRegisters fills the hash map.</summary>
    partial void RegisterData()
    {
        m_itemByData.Clear();
        foreach (GameObject item in m_items)
        {
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop != null) m_itemByData[drop.m_itemData.m_shared] = item;
        }
    }

    public GameObject GetItemPrefab(ItemDrop.ItemData.SharedData shared) => shared != null && m_itemByData.TryGetValue(shared, out GameObject go) ? go : null;

    public bool TryGetItemPrefab(ItemDrop.ItemData.SharedData shared, out GameObject prefab)
    {
        prefab = GetItemPrefab(shared);
        return prefab != null;
    }
}
