// Stand-in for Jotunn's Jotunn.Configs.PieceConfig: PieceConfig, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Configs
{
    public partial class PieceConfig { }
}

namespace Jotunn.Configs
{
    public partial class PieceConfig
    {
        public string Category;
        public object CraftingStation;
        public object Description;
        public object Icon;
        public object Name;
        public object PieceTable;
        public RequirementConfig[] Requirements;
    }
}
