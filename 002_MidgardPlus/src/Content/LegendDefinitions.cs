using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    public static partial class LegendDefinitions
    {
        public static object Bite(string element, object element1) {  return default; }
        public static object Str(Dictionary<string, object> p, string p1, object look) {  return default; }
    }
}
