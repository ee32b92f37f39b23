using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class CompanionWork
    {
        public static Container FindChestWithRoom(Container bag, Vector3 position, object p2, long ownerId, Dictionary<int, float> skipUntil) {  return default; }
        public static ItemDrop FindFetchTarget(Character character, Container bag, float reach, Dictionary<int, float> skipUntil, HashSet<string> wanted, Character threat) {  return default; }
        public static Container FindMatchingChest(Container bag, Vector3 position, object p2, long ownerId, Dictionary<int, float> skipUntil) {  return default; }
        public static bool HasStockable(Container bag) {  return default; }
        public static bool StackOntoMatching;
        public static int StockInto(Container bag, Container depositChest, long ownerId) {  return default; }
        public static int StockMatching(Container bag, Container depositChest, long ownerId) {  return default; }
        public static int StockWhere(Container bag, Container chest, long ownerId, Func<ItemDrop.ItemData, bool> which) {  return default; }
        public static void TryGather(Character self, Container bag, float reach, Func<ItemDrop.ItemData, bool> which = null) {  }
        public static void TryStock(Character character, Container bag, object value, long gardenOwner, bool p4 = default) {  }
        public static void WantedNames(Container bag, Vector3 p1, object value, long ownerId, HashSet<string> wanted) {  }
    }
}
