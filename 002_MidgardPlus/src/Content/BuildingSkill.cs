using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>The Building skill's bonuses as other features read them.</summary>
    internal static partial class BuildingSkill
    {
        /// <summary>
        /// How far area repair reaches, as a multiplier on its radius. The skill's bonuses are not
        /// in this code, so the reach is the radius as set.
        /// </summary>
        public static float RepairReach() { return 1f; }
    }
}
