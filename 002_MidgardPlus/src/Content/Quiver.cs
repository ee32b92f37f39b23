using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class Quiver
    {
        /// <summary>"Ammo quiver bar": the player's own switch for the quiver's order.</summary>
        internal static PlayerOption<bool> Bar;

        /// <summary>Whether the quiver's order is used: the ammo switch steps through it in place of the names' order.</summary>
        public static bool On => Bar != null && Bar.Value;

        /// <summary>
        /// The kinds of ammo for the weapon in the quiver's order, one stack of each. The quiver bar itself (its
        /// slots and keys) is not in this code, so its order is the bag's: row by row.
        /// </summary>
        public static List<ItemDrop.ItemData> Kinds(Player player, ItemDrop.ItemData weapon)
        {
            var kinds = new List<ItemDrop.ItemData>();
            Inventory bag = player != null ? player.GetInventory() : null;
            string wanted = weapon?.m_shared?.m_ammoType;
            if (bag == null || string.IsNullOrEmpty(wanted)) return kinds;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var stacks = new List<ItemDrop.ItemData>(bag.GetAllItems());
            stacks.Sort((a, b) => a.m_gridPos.y != b.m_gridPos.y ? a.m_gridPos.y.CompareTo(b.m_gridPos.y) : a.m_gridPos.x.CompareTo(b.m_gridPos.x));
            foreach (ItemDrop.ItemData item in stacks)
            {
                if (item?.m_shared == null || item.m_stack <= 0 || item.m_shared.m_ammoType != wanted) continue;
                if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo) continue;
                if (seen.Add(item.m_shared.m_name)) kinds.Add(item);
            }
            return kinds;
        }
    }
}
