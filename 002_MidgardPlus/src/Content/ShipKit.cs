using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class ShipKit
    {
        public static ConfigEntry<KeyboardShortcut> BoostKeyEntry;
        public static bool BoostOn;
        public static float BoostPush(Ship.Speed p0) {  return default; }
        public static int CoresAboard(ShipKitRig p0) {  return default; }
        public static float CoreSeconds(float p0) {  return default; }
        public static string CoreShared() {  return default; }
        public static int ExtraRows(GameObject gameObject) {  return default; }
        public static bool Feed(ShipKitRig rig, Player p1) {  return default; }
        /// <summary>Whether the kit bits hold that part.</summary>
        public static bool Has(int bits, int part) => part >= 0 && part < 32 && (bits & (1 << part)) != 0;
        public static string HoverText(ShipKitRig rig) {  return default; }
        public static bool Interact(ShipKitRig rig, Humanoid user, bool hold, bool alt) {  return default; }
        /// <summary>
        /// The text a ship's map marker carries in place of its plain name, or null for the plain name. The kit
        /// (its bits in "MP_lsu") gives the marker nothing to add in this code, so every ship goes by its name.
        /// </summary>
        public static string MapCode(ZDO zdo, string name) => null;
        /// <summary>A marker's text as the pin shows it: the ship's name as a player reads it.</summary>
        public static string MapLabel(string name) => MapMarkers.ShipName(name);
        public static bool On;
        public static object OnRefused(ShipKitRig p0, long sender, ZPackage pkg) {  return default; }
        public static object OnRpc(ShipKitRig p0, long sender, ZPackage pkg) {  return default; }
        public static Texture PatternTexture(int p0) {  return default; }
        public static void Refund(ShipKitRig p0) {  }
        public static List<Renderer> SailRenderers(Ship ship) { return new List<Renderer>(); }
        public static float Strength() {  return default; }
        public static Color[] Tints = new Color[0];
        public static void ToggleBoost(ShipKitRig p0, Player me) {  }
    }
}
