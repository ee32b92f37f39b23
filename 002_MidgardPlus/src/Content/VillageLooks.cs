using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    public static partial class VillageLooks
    {
        public static void Apply(Place place, Vector3 origin, float yaw, List<ZDO> dressed, List<ZDO> walls) {  }
        public static void Gate(Place place, bool p1) {  }
        public static uint SeedOf(Place place) {  return default; }
        public static bool Stale(Place place) {  return default; }
        public static string Swap(Place place, string prefab, int p2) {  return default; }
    }
}
