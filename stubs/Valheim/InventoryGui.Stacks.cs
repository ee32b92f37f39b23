// Stand-in for the game's bag window with a chest open: its "place stacks" button.
public partial class InventoryGui
{
    public void OnStackAll()
    {
        if (m_currentContainer != null && Player.m_localPlayer != null) m_currentContainer.GetInventory().StackAll(Player.m_localPlayer.GetInventory());
    }
}
