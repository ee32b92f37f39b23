using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class SiegeWatch
    {
        public static string Clock(float p0) {  return default; }
        public static bool IsRaider(object p0) {  return default; }
    }
}
