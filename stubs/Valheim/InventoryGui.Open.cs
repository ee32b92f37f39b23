// Stand-in for the game's InventoryGui: which container the window has open.
public partial class InventoryGui
{
    public bool IsContainerOpen(Container container) => container != null && m_currentContainer == container;
}
