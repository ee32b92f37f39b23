using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    public static partial class LegendForms
    {
        public static LegendSlash Cutting(Legend legend) {  return default; }
        public static bool Greater;
        public static bool Setup(Legend legend, ItemDrop.ItemData.SharedData shared) {  return default; }
        public static void Tick() { }
        public static object Turned;
        public static object TurnKey;
    }
}
