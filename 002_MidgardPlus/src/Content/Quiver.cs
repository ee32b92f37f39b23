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
        public static int Kinds(Player player, ItemDrop.ItemData weapon) {  return default; }
        public static bool On;
    }
}
