// Stand-in for the game's CharacterDrop drop table: each drop's item, how many (between the least and the most) and
// its chance; at a death the rolled list is dropped round the body, in stacks no bigger than the item's stack size.
using System.Collections.Generic;
using UnityEngine;

public partial class CharacterDrop
{
    public List<Drop> m_drops = new List<Drop>();

    public partial class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops)
        {
            int left = drop.Value;
            while (left > 0)
            {
                Vector2 spread = Random.insideUnitCircle * dropArea;
                GameObject go = Object.Instantiate(drop.Key, centerPos + new Vector3(spread.x, 0f, spread.y), Quaternion.identity);
                ItemDrop item = go.GetComponent<ItemDrop>();
                if (item == null) { left--; continue; }
                item.SetStack(left);
                left -= item.m_itemData.m_stack;
            }
        }
    }
}
