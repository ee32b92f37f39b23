using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class InventoryTools
    {
        public static void ClaimOwnership(Container from) {  }
        public static int Put(object p0, Inventory inventory, ItemDrop.ItemData item) {  return default; }
        public static int Room(Inventory inventory, ItemDrop.ItemData itemData) {  return default; }
    }
}
