// Stand-in for the game's Trader: the goods its shop shows now.
using System.Collections.Generic;

public partial class Trader
{
    public List<TradeItem> GetAvailableItems() => new List<TradeItem>(m_items);
}
