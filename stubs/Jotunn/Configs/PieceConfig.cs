// Stand-in for Jotunn's Jotunn.Configs piece and item configs: what a custom piece or item costs, where it is
// built and what it is called (names are "$" tokens or plain text).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Configs
{
    public partial class PieceConfig
    {
        public string Name;
        public string Description;
        public string PieceTable;
        public string Category;
        public string CraftingStation;
        public Sprite Icon;
        public RequirementConfig[] Requirements = Array.Empty<RequirementConfig>();
    }
}
