// Stand-in for Jotunn's Jotunn.Configs.ItemConfig: ItemConfig, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Configs
{
    public partial class ItemConfig { }
}

namespace Jotunn.Configs
{
    public partial class ItemConfig
    {
        public int Amount;
        public object CraftingStation;
        public object Description;
        public Sprite[] Icons;
        public int MinStationLevel;
        public object Name;
        public RequirementConfig[] Requirements;
    }
}
