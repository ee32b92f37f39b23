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
    /// The shape of the world the locations are placed in: its radius for placing, and how much larger than the
    /// game's own it is. No mod that reshapes the land is known to this build, so the world is the game's own: ten
    /// kilometres out, at a scale of one.
    /// </summary>
    internal static partial class WorldShape
    {
        /// <summary>The game's own world radius for placing.</summary>
        internal const float GameLayout = 10000f;

        public static float Layout = GameLayout;
        public static float LayoutScale = 1f;
        public static float PlaceScale = 1f;
        /// <summary>Whether the land is a river world, which has few meadows for villages.</summary>
        public static bool Riverheim;
        /// <summary>The mods that shape this land, or null when none does.</summary>
        public static string Shapers;

        /// <summary>A closed world's shape is forgotten, so the next one starts from the game's own.</summary>
        public static void Forget()
        {
            Layout = GameLayout;
            LayoutScale = 1f;
            PlaceScale = 1f;
            Riverheim = false;
            Shapers = null;
        }
    }
}
