using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class WorldShape
    {
        public static void Forget() {  }
        public static float Layout;
        public static float LayoutScale;
        public static float PlaceScale;
        public static bool Riverheim;
        public static string Shapers;
    }
}
