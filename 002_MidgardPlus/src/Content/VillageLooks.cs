using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class VillageLooks
    {
        public static void Apply(VillageLife.Place place, Vector3 origin, float yaw, List<ZDO> dressed, List<ZDO> walls) {  }
        public static void Gate(VillageLife.Place place, bool p1) {  }
        public static uint SeedOf(VillageLife.Place place) {  return default; }
        public static bool Stale(VillageLife.Place place) {  return default; }
        public static string Swap(VillageLife.Place place, string prefab, int p2) {  return default; }
    }
}
