using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>The companion's bag and the gear in it.</summary>
    internal static partial class CompanionGear
    {
        public static bool BagReady(Container bag)
        {
            return bag != null && bag.GetInventory() != null;
        }

        /// <summary>Drops everything in the bag at the spot.</summary>
        public static void DropAll(Container bag, Humanoid humanoid, Vector3 position)
        {
            if (bag == null || bag.GetInventory() == null)
            {
                return;
            }
            Inventory inventory = bag.GetInventory();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToArray())
            {
                if (item.m_dropPrefab != null)
                {
                    GameObject go = Object.Instantiate(item.m_dropPrefab, position + Vector3.up * 0.5f, Quaternion.identity);
                    ItemDrop drop = go.GetComponent<ItemDrop>();
                    if (drop != null)
                    {
                        drop.m_itemData = item.Clone();
                        drop.m_itemData.m_equipped = false;
                    }
                }
                inventory.RemoveItem(item);
            }
        }

        // Worn gear, eating from the bag and the bag's grid belong to the gear feature, not held here.
        public static bool IsGiven(ItemDrop.ItemData it) { return false; }
        public static void RestoreWorn(ZNetView nview, Container bag, Humanoid humanoid, Vector3 position) { }
        public static void SaveWorn(ZNetView nview, Humanoid humanoid) { }
        public static void SyncGear(Container bag, Humanoid humanoid) { }
        public static bool TryEat(Character character, Container bag, Tameable tameable) { return false; }
        public static void ValidateGrid(Container bag) { }
    }
}
