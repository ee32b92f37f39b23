using System;
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Food barrels: containers of a food kind that take only that food. What makes a container a food
    /// barrel belongs to the "Food barrels" feature, which this code does not hold, so no container is one
    /// (KindOf is None) and the kinds serve only to sort food from the rest.
    /// </summary>
    internal static partial class FoodBarrels
    {
        internal enum Kind { None, Food }

        /// <summary>Whether a barrel of this kind takes the stack.</summary>
        public static bool Accepts(Kind kind, ItemDrop.ItemData item)
        {
            return kind == Kind.Food && item?.m_shared != null && (IsSeed(item) || IsMeat(item) || IsProduce(item));
        }

        /// <summary>The barrel kind that should keep the stack; None for what is no food.</summary>
        public static Kind BestFor(ItemDrop.ItemData item)
        {
            return Accepts(Kind.Food, item) ? Kind.Food : Kind.None;
        }

        /// <summary>Meat, raw or cooked: its name says meat.</summary>
        public static bool IsMeat(ItemDrop.ItemData item)
        {
            string name = item?.m_shared?.m_name ?? "";
            return name.IndexOf("meat", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Something you eat that is not meat: a consumable with food value.</summary>
        public static bool IsProduce(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData shared = item?.m_shared;
            return shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && shared.m_food > 0f && !IsMeat(item);
        }

        /// <summary>Seeds: their name says seeds.</summary>
        public static bool IsSeed(ItemDrop.ItemData item)
        {
            string name = item?.m_shared?.m_name ?? "";
            return name.EndsWith("seeds", StringComparison.OrdinalIgnoreCase) || name.EndsWith("seed", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The barrel kind of a container: None for every container, as no barrels are made here.</summary>
        public static Kind KindOf(Container container)
        {
            return Kind.None;
        }

        /// <summary>Whether this inventory, a barrel's, turns the stack away: only a barrel can, and there are none.</summary>
        public static bool Refuses(Inventory inventory, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
