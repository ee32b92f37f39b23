using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Excavation's watch over the terrain squares: every dug, hoed or raised square is listened to as it
    /// wakes (new or loaded from the save), and the ones gone from the world are let go each tick.
    /// </summary>
    internal static partial class Excavation
    {
        private static readonly List<TerrainComp> Squares = new List<TerrainComp>();

        /// <summary>The terrain squares listened to now.</summary>
        internal static IReadOnlyList<TerrainComp> Watched => Squares;

        public static void Listen(TerrainComp instance)
        {
            if (instance != null && !Squares.Contains(instance)) Squares.Add(instance);
        }

        public static void Tick() => Squares.RemoveAll(square => square == null);
    }
}
