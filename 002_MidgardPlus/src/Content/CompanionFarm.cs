using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class CompanionFarm
    {
        public static bool IsFieldCrop(Pickable pickable) {  return default; }
        public static bool IsProduce(ItemDrop.ItemData item) {  return default; }
        public static string LastLook;
        public static void MapSaplings() {  }
        public static string PrefabOf(GameObject gameObject) {  return default; }
        public static bool SaplingFor(string p0, out GameObject raw, out string sapling, out int need) { raw = default; sapling = default; need = default; return default; }
        public static int TryHarvest(Character character, Container bag, float p2) {  return default; }
        public static int TrySow(Character character, Container bag, float p2) {  return default; }
    }
}
