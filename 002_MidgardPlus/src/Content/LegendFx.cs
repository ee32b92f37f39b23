using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class LegendFx
    {
        public static bool Allow() {  return default; }
        public static float Big(float p0, float p1) {  return default; }
        public static bool Blind;
        public static void Dim(GameObject root) {  }
        public static bool Heard(object name) {  return default; }
        public static void Keep(GameObject made, float showLife) {  }
        public static object Level;
        public static bool Loud;
        public static int Many(int p0, int p1) {  return default; }
        public static string NameOf(GameObject gameObject) {  return default; }
        public static GameObject Show(string prefab, Vector3 at, Quaternion rotation, float size, float life, FxNear near) {  return default; }
        public static GameObject Show(GameObject prefab, Vector3 at, Quaternion rotation, float size, float life, FxNear near) {  return default; }
        public static GameObject Steady(string flourishLook, Vector3 position, Quaternion identity, float p3, float p4, object ground) {  return default; }
        public static void Tick() {  }
    }
}
