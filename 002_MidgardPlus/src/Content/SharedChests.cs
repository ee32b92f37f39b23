using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class SharedChests
    {
        /// <summary>Open for anyone: the stand-in game has one inventory window, so this is whether it has the chest open.</summary>
        public static bool InUseAnywhere(Container container) => container != null && container.IsInUse();
        public static void Tick() { }
    }
}
