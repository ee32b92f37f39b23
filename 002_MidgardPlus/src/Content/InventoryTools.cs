using System;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>Moving stacks between inventories, as far as room goes.</summary>
    internal static partial class InventoryTools
    {
        /// <summary>Takes the chest's ZDO for this peer before its inventory is written.</summary>
        public static void ClaimOwnership(Container from)
        {
            ZNetView view = from != null ? from.GetComponent<ZNetView>() : null;
            if (view != null && view.IsValid() && !view.IsOwner()) view.ClaimOwnership();
        }

        /// <summary>Moves as much of the stack as <paramref name="to"/> has room for out of <paramref name="from"/>; how many moved.</summary>
        public static int Put(Inventory to, Inventory from, ItemDrop.ItemData item)
        {
            if (to == null || from == null || item?.m_shared == null || to == from) return 0;
            int amount = Math.Min(item.m_stack, Room(to, item));
            if (amount <= 0) return 0;
            ItemDrop.ItemData moved = item.Clone();
            moved.m_stack = amount;
            if (!to.AddItem(moved)) return 0;
            from.RemoveItem(item, amount);
            return amount;
        }

        /// <summary>How many of the item the inventory can still take: the rest of its matching stacks and its free cells.</summary>
        public static int Room(Inventory inventory, ItemDrop.ItemData itemData)
        {
            if (inventory == null || itemData?.m_shared == null) return 0;
            int most = Math.Max(1, itemData.m_shared.m_maxStackSize);
            int room = 0;
            int used = 0;
            foreach (ItemDrop.ItemData held in inventory.GetAllItems())
            {
                used++;
                if (held?.m_shared != null && held.m_shared.m_name == itemData.m_shared.m_name && held.m_quality == itemData.m_quality)
                    room += Math.Max(0, most - held.m_stack);
            }
            room += Math.Max(0, inventory.GetWidth() * inventory.GetHeight() - used) * most;
            return room;
        }
    }
}
