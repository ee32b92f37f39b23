// Stand-in for the game's StoreGui window: its panel, shown while a shop is open, with the Buy and Sell buttons.
using UnityEngine;
using UnityEngine.UI;

public partial class StoreGui
{
    public GameObject m_rootPanel;
    public Button m_buyButton;
    public Button m_sellButton;

    /// <summary>
    /// This stub builds the panel and wires the buttons in code, while the game's store window
    /// comes from a prefab with these objects already in place.
    /// </summary>
    private void BuildPanel()
    {
        m_rootPanel = new GameObject("Store", typeof(RectTransform));
        m_rootPanel.transform.SetParent(transform, false);
        m_rootPanel.SetActive(false);
        m_buyButton = MakeButton("BuyButton", "$store_buy", new Vector2(-100f, -200f), OnBuyItem);
        m_sellButton = MakeButton("SellButton", "$store_sell", new Vector2(100f, -200f), OnSellItem);
    }

    private Button MakeButton(string name, string caption, Vector2 at, UnityEngine.Events.UnityAction click)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Button));
        go.transform.SetParent(m_rootPanel.transform, false);
        ((RectTransform)go.transform).anchoredPosition = at;
        GameObject label = new GameObject("Text", typeof(RectTransform), typeof(Text));
        label.transform.SetParent(go.transform, false);
        label.GetComponent<Text>().text = caption;
        Button button = go.GetComponent<Button>();
        button.onClick.AddListener(click);
        return button;
    }
}
