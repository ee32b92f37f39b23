// Stand-in for Jotunn's Jotunn.Configs.CraftingStations: CraftingStations, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Configs
{
    public static partial class CraftingStations { }
}

namespace Jotunn.Configs
{
    public static partial class CraftingStations
    {
        public static object Forge;
        public static object Workbench;
    }
}
