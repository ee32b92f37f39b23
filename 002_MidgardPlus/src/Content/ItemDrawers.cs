using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Item drawers: containers that keep one kind of item. Nothing in this code makes a container a
    /// drawer, so IsDrawer is false and every container takes what fits.
    /// </summary>
    internal static partial class ItemDrawers
    {
        /// <summary>Whether the drawer takes the stack: what it holds already, or anything while empty.</summary>
        public static bool Accepts(Container container, ItemDrop.ItemData item)
        {
            if (!IsDrawer(container)) return true;
            Inventory inventory = container.GetInventory();
            return inventory == null || inventory.GetAllItems().Count == 0 || (item?.m_shared != null && inventory.ContainsItemByName(item.m_shared.m_name));
        }

        public static bool IsDrawer(Container container)
        {
            return false;
        }

        /// <summary>A drawer turns away what it does not keep.</summary>
        public static bool Refuses(Container chest, ItemDrop.ItemData itemData)
        {
            return IsDrawer(chest) && !Accepts(chest, itemData);
        }
    }
}
