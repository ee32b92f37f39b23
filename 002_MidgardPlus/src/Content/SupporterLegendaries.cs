using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class SupporterLegendaries
    {
        public static List<Legend> All = new List<Legend>();
        public static List<Legend> Find(string wanted) {  return default; }
        public static Color HaloRed;
        public static bool Loot;
        public static string NameOf(Legend legend) {  return default; }
        public static Legend Of(ItemDrop.ItemData.SharedData shared) {  return default; }
        public static Legend Of(ItemDrop.ItemData item) => item == null ? null : Of(item.m_shared);
        public static void Register() {  }
        public static object SpriteOf(string iconBundle, object icon) {  return default; }
        public static void Tell(string p0, string p1) {  }
    }
}
