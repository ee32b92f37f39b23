// Stand-in for the game's moves between two inventories, as the bag window makes them with an open chest: an item
// dragged or quick-moved (in whole, or part of its stack to a slot), and "place stacks", which puts every stack of the
// other inventory onto a stack of the same item here, as far as it fits.
using System;
using System.Linq;

public partial class Inventory
{
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == null || !fromInventory.ContainsItem(item) || !CanAddItem(item)) return false;
        fromInventory.RemoveItem(item);
        return AddItem(item);
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (fromInventory == null || !fromInventory.ContainsItem(item) || amount <= 0 || GetItemAt(x, y) != null) return false;
        ItemDrop.ItemData part = item.Clone();
        part.m_stack = Math.Min(amount, item.m_stack);
        AddItem(part, new Vector2i(x, y));
        fromInventory.RemoveItem(item, part.m_stack);
        return true;
    }

    public int StackAll(Inventory fromInventory)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToList())
        {
            if (item.m_equipped) continue;
            foreach (ItemDrop.ItemData stack in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality && i.m_stack < i.m_shared.m_maxStackSize))
            {
                int n = Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
                stack.m_stack += n;
                moved += n;
                fromInventory.RemoveItem(item, n);
                if (item.m_stack <= 0) break;
            }
        }
        return moved;
    }
}
