// Stand-in for the game's StoreGui: the shop of the trader the player talks to. A good is picked, and buying it takes
// its price in coins from the player's bag and puts the stack in; the trader buys an item of value for its value in
// coins, the whole stack.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    private Trader m_trader;
    private Trader.TradeItem m_selectedItem;
    private ItemDrop.ItemData m_sellItem;

    private void Awake() { instance = this; BuildPanel(); }
    private void OnDestroy() { if (instance == this) instance = null; }

    public void Show(Trader trader) { m_trader = trader; m_selectedItem = null; m_rootPanel.SetActive(true); }
    public void Hide() { m_trader = null; m_selectedItem = null; m_rootPanel.SetActive(false); }
    public bool IsVisible() => m_trader != null;

    /// <summary>Picks one of the trader's goods.</summary>
    public void SelectItem(int index) { List<Trader.TradeItem> goods = m_trader?.GetAvailableItems(); m_selectedItem = goods != null && index >= 0 && index < goods.Count ? goods[index] : null; }

    /// <summary>Picks an item of the player's bag to sell.</summary>
    public void SelectSellItem(ItemDrop.ItemData item) => m_sellItem = item;

    /// <summary>The buy and sell buttons.</summary>
    public void OnBuyItem() => BuyItem();
    public void OnSellItem() => SellItem();

    private static string CoinName() => ObjectDB.instance?.GetItemPrefab("Coins")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? "$item_coins";

    /// <summary>Buys the picked good when the player has the coins and room.</summary>
    private void BuyItem()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_selectedItem?.m_prefab == null) return;
        Inventory bag = player.GetInventory();
        if (bag.CountItems(CoinName()) < m_selectedItem.m_price) return;
        if (bag.AddItem(m_selectedItem.m_prefab.name, m_selectedItem.m_stack, 1, 0, 0L, "", false, false) == null) return;
        bag.RemoveItem(CoinName(), m_selectedItem.m_price);
    }

    /// <summary>Sells the picked item, when it has a value, for its value times its stack in coins.</summary>
    private void SellItem()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_trader == null || m_sellItem == null || !player.GetInventory().ContainsItem(m_sellItem)) return;
        int price = m_sellItem.m_shared.m_value * m_sellItem.m_stack;
        if (price <= 0) return;
        player.GetInventory().RemoveItem(m_sellItem);
        player.GetInventory().AddItem("Coins", price, 1, 0, 0L, "", false, false);
        m_sellItem = null;
    }
}
