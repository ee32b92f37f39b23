using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>The humanoid bodies this mod brings into the world (villagers, fighters, companions).</summary>
    internal static partial class VikingBody
    {
        /// <summary>A humanoid that is not a player and comes from one of this mod's "MP_" prefabs.</summary>
        public static bool IsViking(Humanoid instance)
        {
            return instance != null && !(instance is Player) && Utils.GetPrefabName(instance.gameObject).StartsWith("MP_", StringComparison.Ordinal);
        }
    }
}
