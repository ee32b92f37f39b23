using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class LegendLibrary
    {
        public static string Describe(ItemDrop.ItemData item, Legend legend, out string gated) { gated = default; return default; }
        public static T StateOf<T>(Legend legend, string name) {  return default; }
    }
}
