// Stand-in for the game's DropTable roll: by its chance, between its least and most drops, each drop picked by
// weight (each entry once with one-of-each), in a stack between the entry's least and most.
using System.Collections.Generic;
using UnityEngine;

public partial class DropTable
{
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    private List<KeyValuePair<GameObject, int>> Roll()
    {
        List<KeyValuePair<GameObject, int>> rolled = new List<KeyValuePair<GameObject, int>>();
        if (Random.value > m_dropChance) return rolled;
        List<DropData> left = new List<DropData>(m_drops);
        for (int n = Random.Range(m_dropMin, m_dropMax + 1); n > 0 && left.Count > 0; n--)
        {
            float total = 0f, pick;
            foreach (DropData d in left) total += d.m_weight;
            pick = Random.Range(0f, total);
            int i = 0;
            while (i < left.Count - 1 && (pick -= left[i].m_weight) > 0f) i++;
            if (left[i].m_item != null) rolled.Add(new KeyValuePair<GameObject, int>(left[i].m_item, Random.Range(left[i].m_stackMin, left[i].m_stackMax + 1)));
            if (m_oneOfEach) left.RemoveAt(i);
        }
        return rolled;
    }

    /// <summary>The roll as one object per item.</summary>
    public List<GameObject> GetDropList()
    {
        List<GameObject> list = new List<GameObject>();
        foreach (KeyValuePair<GameObject, int> drop in Roll())
            for (int i = 0; i < drop.Value; i++) list.Add(drop.Key);
        return list;
    }

    /// <summary>The roll as stacks of item data.</summary>
    public List<ItemDrop.ItemData> GetDropListItems()
    {
        List<ItemDrop.ItemData> list = new List<ItemDrop.ItemData>();
        foreach (KeyValuePair<GameObject, int> drop in Roll())
        {
            ItemDrop item = drop.Key.GetComponent<ItemDrop>();
            if (item == null || drop.Value <= 0) continue;
            ItemDrop.ItemData data = item.m_itemData.Clone();
            data.m_dropPrefab = drop.Key;
            data.m_stack = Mathf.Min(drop.Value, Mathf.Max(1, data.m_shared.m_maxStackSize));
            list.Add(data);
        }
        return list;
    }
}
