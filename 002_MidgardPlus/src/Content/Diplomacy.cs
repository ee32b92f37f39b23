using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class Diplomacy
    {
        public static void Act(int ulf, int tribute, int p2) {  }
        public static void Ask() {  }
        public static bool IsRaider(Character p0) {  return default; }
        public static Row Of(int faction) { return null; }
        internal sealed class Row { public int Standing; public int GiftsLeft; public int TradeUntil; public int PactUntil; public int WarUntil; public int Hoard; public string EnvyLine; public int[] Will = new int[8]; }
        public static bool On;
        public static bool PeaceWith(Player person, int p1) {  return default; }
        public static void TradeTerms(long p0, int ulf, ref float buy0, ref float sell0) {  }
        public static bool WarWith(Player person, int p1) {  return default; }
    }
}
