// Stand-in for the game's CraftingStation as something the player's use key reaches (its use: CraftingStation.Use.cs);
// an item used on it is not taken.
public partial class CraftingStation : Interactable
{
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
