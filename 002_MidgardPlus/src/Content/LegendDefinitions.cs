using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class LegendDefinitions
    {
        public static object Bite(string element, object element1) {  return default; }
        public static string Str(Dictionary<string, object> p, string p1, object look) {  return default; }
    }
}
