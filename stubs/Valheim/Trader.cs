// Stand-in for the game's Trader: a trader's name and the goods it sells, each an item, a stack and a price in coins.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Trader : MonoBehaviour
{
    public string m_name = "";
    public List<TradeItem> m_items = new List<TradeItem>();

    public partial class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 1;
    }
}
