// Stand-in for Jotunn's Jotunn.Configs.RequirementConfig: RequirementConfig, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Configs
{
    public partial class RequirementConfig { }
}

namespace Jotunn.Configs
{
    public partial class RequirementConfig
    {
        public int Amount;
        public string Item;
        public bool Recover;
    }
}
