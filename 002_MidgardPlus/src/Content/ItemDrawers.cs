using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class ItemDrawers
    {
        public static bool Accepts(Container container, ItemDrop.ItemData item) {  return default; }
        public static bool IsDrawer(Container container) {  return default; }
        public static bool Refuses(Container chest, ItemDrop.ItemData itemData) {  return default; }
    }
}
