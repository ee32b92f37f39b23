using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class VillageBanner
    {
        private static readonly int Banner = "piece_banner01".GetStableHashCode();

        /// <summary>Whether the prefab is a hanging banner, the kind a village puts up and sets back on the ground.</summary>
        public static bool Hanging(int prefab)
        {
            return prefab == Banner;
        }
    }
}
