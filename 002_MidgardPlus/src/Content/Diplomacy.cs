using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    public static partial class Diplomacy
    {
        public static void Act(int ulf, int tribute, int p2) {  }
        public static void Ask() {  }
        public static bool IsRaider(Character p0) {  return default; }
        public static object Of(int f) {  return default; }
        public static bool On;
        public static bool PeaceWith(Player person, int p1) {  return default; }
        public static void TradeTerms(long p0, int ulf, ref float buy0, ref float sell0) {  }
        public static bool WarWith(Player person, int p1) {  return default; }
    }
}
