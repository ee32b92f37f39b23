/*
 * Static entry points for LegendThrow that take item data, a Legend or a Player; Arm and Holding
 * answer their type's default, false or null, while Describe and Tick change no state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class LegendThrow
    {
        public static bool Arm(ItemDrop.ItemData.SharedData shared, Legend legend) {  return default; }
        public static void Describe(ItemDrop.ItemData item, Legend legend, StringBuilder text, float total) {  }
        public static Legend Holding(Player player) {  return default; }
        public static void Tick() {  }
    }
}
