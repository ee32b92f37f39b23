// Stand-in for Jotunn's Jotunn.Configs.ItemConfig: the recipe of a custom item.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Configs
{
    public partial class ItemConfig
    {
        public string Name;
        public string Description;
        public string CraftingStation;
        public int MinStationLevel = 1;
        public int Amount = 1;
        public Sprite[] Icons;
        public RequirementConfig[] Requirements = Array.Empty<RequirementConfig>();
    }
}
