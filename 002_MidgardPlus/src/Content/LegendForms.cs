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
        /// <summary>The crescent the legend cuts in its present form: the greater form's own while it is taken, else its plain one.</summary>
        public static LegendSlash Cutting(Legend legend)
        {
            if (legend == null)
            {
                return null;
            }
            if (Greater && legend.Form != null && legend.Form.Slash != null && legend.Form.Slash.Made != null)
            {
                return legend.Form.Slash;
            }
            return legend.Slash;
        }
        public static bool Greater;
        public static bool Setup(Legend legend, ItemDrop.ItemData.SharedData shared) {  return default; }
        public static void Tick() { }
        public static event System.Action<Player, Legend, ItemDrop.ItemData> Turned;
        public static ConfigEntry<KeyboardShortcut> TurnKey;
    }
}
