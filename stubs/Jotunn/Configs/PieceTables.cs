// Stand-in for Jotunn's Jotunn.Configs.PieceTables: PieceTables, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Configs
{
    public static partial class PieceTables { }
}

namespace Jotunn.Configs
{
    public static partial class PieceTables
    {
        public static object Hammer;
        public static object Hoe;
    }
}
