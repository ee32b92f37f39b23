using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class MaterialSupport
    {
        public static Synced<string> Reach;
        public static Synced<string> Strength;
        /// <summary>The material words of the settings: wood, corewood, stone, iron, marble, ashstone (grausten) and ancient.</summary>
        public static bool TryMaterial(string entry, out WearNTear.MaterialType type)
        {
            switch ((entry ?? "").Trim().ToLowerInvariant())
            {
                case "wood": type = WearNTear.MaterialType.Wood; return true;
                case "corewood": type = WearNTear.MaterialType.HardWood; return true;
                case "stone": type = WearNTear.MaterialType.Stone; return true;
                case "iron": type = WearNTear.MaterialType.Iron; return true;
                case "marble": type = WearNTear.MaterialType.Marble; return true;
                case "ashstone": case "grausten": type = WearNTear.MaterialType.Ashstone; return true;
                case "ancient": type = WearNTear.MaterialType.Ancient; return true;
                default: type = default; return false;
            }
        }
    }
}
