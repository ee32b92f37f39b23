// Stand-in for the game's Player at a crafting station: the station the player works at.
public partial class Player
{
    private CraftingStation m_currentStation;

    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
}
