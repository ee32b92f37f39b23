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
        public static bool TryMaterial(string entry, out WearNTear.MaterialType type) { type = default; return default; }
    }
}
