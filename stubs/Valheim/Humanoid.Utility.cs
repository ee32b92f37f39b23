// Stand-in for the game's Humanoid utility slot: the utility item worn (a belt, the wishbone), one at a time.
public partial class Humanoid
{
    private ItemDrop.ItemData m_utilityItem;

    private void EquipUtility(ItemDrop.ItemData item)
    {
        if (m_utilityItem != null) m_utilityItem.m_equipped = false;
        m_utilityItem = item;
        item.m_equipped = true;
    }
}
