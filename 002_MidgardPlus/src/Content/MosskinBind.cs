using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class MosskinBind
    {
        public static float FitScale = 1f;
        public static bool Retarget(GameObject gameObject, GameObject gameObject1, out string note) { note = default; return default; }
        public static object Spread_(GameObject gameObject) {  return default; }
    }
}
