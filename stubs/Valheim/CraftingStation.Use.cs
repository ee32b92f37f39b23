// Stand-in for the game's CraftingStation in use: using it makes it the player's station and opens the
// crafting window.
public partial class CraftingStation
{
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player player) || player != Player.m_localPlayer) return false;
        player.SetCraftingStation(this);
        InventoryGui.instance?.Show(null);
        return true;
    }
}
