using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    public static partial class PilotKit
    {
        public static void ClearBag() {  }
        public static object Frames(int p0) {  return default; }
        public static void Give(string p0, int p1) {  }
        public static void Heal(object me) {  }
        public static object Hit(object me, float p1, float p2, HitData.HitType playerHit) {  return default; }
        public static object Me;
        public static string Plain(string text) {  return default; }
        public static object Spawn(string p0, Vector3 at) {  return default; }
    }
}
