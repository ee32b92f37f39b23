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
        /// <summary>Whether the game keeps a spot with this terrain delta: inside the location's range, ends included.</summary>
        public static bool GameTakes(float delta, float minTerrainDelta, float maxTerrainDelta)
        {
            return delta >= minTerrainDelta && delta <= maxTerrainDelta;
        }

        /// <summary>A distance from the middle in a world this much larger; exact for the game's own (a scale of one).</summary>
        public static float Scaled(float minFromMiddle, float scale)
        {
            return scale == 1f || scale <= 0f ? minFromMiddle : minFromMiddle * scale;
        }
    }
}
