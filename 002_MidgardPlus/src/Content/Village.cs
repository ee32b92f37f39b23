using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class Village
    {
        public static float Bearing(object grips) {  return default; }
        public static Vector3 Edge(object grips, bool p1) {  return default; }
        public static void Hut(GameObject plan, Vector3 newHouse, float p2) {  }
        public static void Init() {  }
        public static Synced<bool> NearTheStart;
        public static bool On;
        public static Synced<int> Rarity;
        public static List<Vector3> Snaps(GameObject prefab) { return new List<Vector3>(); }
        public static int VillagerHash;
    }
}
