using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class DainsleifLooks
    {
        public static void CutLine(GameObject made, Color haloColour, float width, float length) {  }
        public static void Slit(Vector3 point, Vector3 aim, Color tone, float p3) {  }
    }
}
