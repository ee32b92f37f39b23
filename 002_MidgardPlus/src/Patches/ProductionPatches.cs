using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Patches
{
    /// <summary>How long production takes, as the timers read it.</summary>
    internal static partial class ProductionPatches
    {
        /// <summary>
        /// The fermenter's duration in seconds. Nothing in this code changes how long a barrel works,
        /// so it is the game's own.
        /// </summary>
        public static double FermenterDuration(Fermenter instance)
        {
            return instance != null ? instance.m_fermentationDuration : 0.0;
        }
    }
}
