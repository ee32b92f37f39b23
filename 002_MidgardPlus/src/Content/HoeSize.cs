using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class HoeSize
    {
        public static void EatWheel(ref float result) {  }
        public static bool Receive(TerrainComp instance, ZPackage pkg) {  return true; }
        public static void Scale(TerrainOp instance) {  }
        public static bool Send(TerrainComp instance, TerrainOp modifier) {  return true; }
        public static void SizeTheMarker(CircleProjector instance) {  }
        public static void Tick() {  }
    }
}
