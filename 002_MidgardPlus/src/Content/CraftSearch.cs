using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class CraftSearch
    {
        public static void Closed() {  }
        public static void Ensure(InventoryGui instance) {  }
        public static void Filter(InventoryGui instance) {  }
        public static bool Typing;
    }
}
