using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class OdinsTwinBlades
    {
        public static void Ail(Character character, object burn) {  }
        public static void Around(Player player, Vector3 p1, float blast, List<Character> near) {  }
        public static float Might(ItemDrop.ItemData item) {  return default; }
        public static float Roll(Player player, ItemDrop.ItemData item, float share) {  return default; }
        public static void Show(string howl, Vector3 at) {  }
    }
}
