using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class Companion
    {
        public static int BlockMask;
        public static UnityEngine.Quaternion FacingFrom(Vector3 side, Transform transform) {  return default; }
        public static int GroundMask;
        public static void Register() {  }
        public static Vector3 SafeGround(Vector3 at) {  return default; }
        public static Vector3 SpotBeside(Transform transform, int p1) {  return default; }
    }
}
