/*
 * Keeps one shared list of Stones, empty at start, each pairing a biome with a prefab name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class Saga
    {
        public static List<Stone> Stones = new List<Stone>();
        internal partial class Stone
        {
            public Heightmap.Biome Biome;
            public string Prefab;
        }
    }
}
