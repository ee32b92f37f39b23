using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class PilotKit
    {
        public static void Remove(GameObject go) { if (go != null) ZNetScene.instance?.Destroy(go); }
        public static void ClearBag() {  }
        public static object Frames(int p0) {  return default; }
        public static void Give(string p0, int p1) {  }
        public static void Heal(object me) {  }
        public static HitData Hit(Character attacker, float damage, float push, HitData.HitType type) {  return default; }
        public static Player Me;
        public static string Plain(string text) {  return default; }
        public static GameObject Spawn(string prefab, Vector3 at) {  return default; }
    }
}
