// Stand-in for the game's Container: the inventory it holds (made on first use, sized by m_width × m_height).
public partial class Container
{
    private Inventory m_inventory;
}
