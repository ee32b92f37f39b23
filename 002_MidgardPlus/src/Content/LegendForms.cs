using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class LegendForms
    {
        public static LegendSlash Cutting(Legend legend) {  return default; }
        public static bool Greater;
        public static bool Setup(Legend legend, ItemDrop.ItemData.SharedData shared) {  return default; }
        public static void Tick() { }
        public static event System.Action<Player, Legend, ItemDrop.ItemData> Turned;
        public static ConfigEntry<KeyboardShortcut> TurnKey;
    }
}
