using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Patches
{
    /// <summary>What building and removing are doing right now, for the hooks that run inside them.</summary>
    [HarmonyPatch]
    internal static partial class BuildPatches
    {
        /// <summary>True while Player.PlacePiece runs, so a build's payment can be told from a craft's.</summary>
        public static bool PlacingPiece;

        /// <summary>Removals refused this session (a ship or cart with cargo aboard, for one).</summary>
        internal static int Refused;

        /// <summary>A removal was refused: it is counted and, with "Detailed log", named.</summary>
        public static void RefuseRemoval()
        {
            Refused++;
            Plugin.Detail("A removal with the hammer was refused (" + Refused + " this session).");
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "PlacePiece")]
        private static void PlacingStarts() => PlacingPiece = true;

        /// <summary>A finalizer, so the flag is cleared even when placing throws.</summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Player), "PlacePiece")]
        private static Exception PlacingEnds(Exception __exception)
        {
            PlacingPiece = false;
            return __exception;
        }
    }
}
