using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class StationFillPatches
    {
        public static string Alias(string token) {  return default; }
        public static string KindOf(ZNetView view) {  return default; }
    }
}
