using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class WorldShapeMath
    {
        public static bool GameTakes(float delta, object minTerrainDelta, object maxTerrainDelta) {  return default; }
        public static float Scaled(float minFromMiddle, float scale) {  return default; }
    }
}
