// Stand-in for the game's Interactable: what the player's use key and an item used on it call.
public partial interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}
