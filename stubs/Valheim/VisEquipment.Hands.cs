// Stand-in for the game's VisEquipment hands: what a character shows in its hands follows what it holds. Each
// frame, a changed right or left item (by prefab name hash) replaces the shown instance: a copy of the item
// prefab's look (its children), or an empty holder when it has none.
using UnityEngine;

public partial class VisEquipment
{
    private GameObject m_rightItemInstance;
    private GameObject m_leftItemInstance;
    private int m_currentRightItemHash;
    private int m_currentLeftItemHash;
    private Humanoid m_humanoid;

    private void Awake() => m_humanoid = GetComponent<Humanoid>();

    private void Update()
    {
        if (m_humanoid == null) return;
        Show(m_humanoid.RightItem, ref m_currentRightItemHash, ref m_rightItemInstance, "RightHand");
        Show(m_humanoid.LeftItem, ref m_currentLeftItemHash, ref m_leftItemInstance, "LeftHand");
    }

    private void Show(ItemDrop.ItemData item, ref int hash, ref GameObject instance, string hand)
    {
        GameObject prefab = item?.m_dropPrefab;
        int now = prefab != null ? prefab.name.GetStableHashCode() : 0;
        if (now == hash) return;
        hash = now;
        if (instance != null) Destroy(instance);
        instance = null;
        if (prefab == null) return;
        instance = new GameObject(prefab.name + "_" + hand);
        instance.transform.SetParent(transform, false);
        foreach (Transform look in prefab.transform)
            Instantiate(look.gameObject, instance.transform);
    }
}
