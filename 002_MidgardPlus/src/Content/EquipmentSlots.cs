using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class EquipmentSlots
    {
        /// <summary>
        /// Moves the next ammo into the equipment slots' ammo cell in place of the current one. The extra
        /// equipment slots are not in this code, so the ammo stays where it lies in the bag.
        /// </summary>
        public static void SwapIntoAmmoSlot(Player player, ItemDrop.ItemData next, ItemDrop.ItemData current) {  }
    }
}
