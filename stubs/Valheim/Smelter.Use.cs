// Stand-in for the game's Smelter under the player's hand (the game's ore switch): the use key puts in one of the
// first ore the player's bag holds that the smelter takes; an ore used on it goes in the same way.
using UnityEngine;

public partial class Smelter : Interactable
{
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null) return false;
        ItemDrop.ItemData ore = user.GetInventory().GetAllItems().Find(i => i.m_dropPrefab != null && IsItemAllowed(i.m_dropPrefab.name));
        return ore != null && UseItem(user, ore);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (user == null || item?.m_dropPrefab == null || !user.GetInventory().GetAllItems().Contains(item) || !QueueOre(item.m_dropPrefab.name)) return false;
        user.GetInventory().RemoveItem(item, 1);
        return true;
    }
}
