// Stand-in for Jotunn's Jotunn.Configs.PieceCategories: PieceCategories, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Configs
{
    public static partial class PieceCategories { }
}

namespace Jotunn.Configs
{
    public static partial class PieceCategories
    {
        public static string Furniture;
        public static string Misc;
    }
}
