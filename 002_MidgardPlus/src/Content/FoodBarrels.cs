using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class FoodBarrels
    {
        public static bool Accepts(Kind kind, ItemDrop.ItemData item) {  return default; }
        public static MidgardPlus.Content.FoodBarrels.Kind BestFor(ItemDrop.ItemData item) {  return default; }
        public static bool IsMeat(ItemDrop.ItemData item) {  return default; }
        public static bool IsProduce(ItemDrop.ItemData item) {  return default; }
        public static bool IsSeed(ItemDrop.ItemData item) {  return default; }
        public static MidgardPlus.Content.FoodBarrels.Kind KindOf(Container container) {  return default; }
        public static bool Refuses(Inventory inventory, ItemDrop.ItemData item) {  return default; }
        internal enum Kind { None, Food }
    }
}
