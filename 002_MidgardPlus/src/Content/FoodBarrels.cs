using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    public static partial class FoodBarrels
    {
        public static bool Accepts(object kind, ItemDrop.ItemData item) {  return default; }
        public static object BestFor(ItemDrop.ItemData item) {  return default; }
        public static bool IsMeat(ItemDrop.ItemData item) {  return default; }
        public static bool IsProduce(ItemDrop.ItemData item) {  return default; }
        public static bool IsSeed(ItemDrop.ItemData item) {  return default; }
        public static object Kind;
        public static object KindOf(Container container) {  return default; }
        public static bool Refuses(Inventory inventory, ItemDrop.ItemData item) {  return default; }
    }
}
