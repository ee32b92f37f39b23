using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class Compass
    {
        public static void RemoveMarker(string markerId) {  }
        public static void SetMarker(string markerId, Vector3 where, object p2, Color p3, bool p4) {  }
        public static bool WantsMapMarkers;
    }
}
