using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class CompanionCombat
    {
        public static void ClearUnshowable(Container bag, Humanoid humanoid) {  }
        public static void EnsureUsable(Character character, Humanoid humanoid, float p2) {  }
        public static bool IsRangedWeapon(ItemDrop.ItemData weapon) {  return default; }
        public static void KeepSidearm(Container bag, Humanoid humanoid) {  }
        public static bool KeepsTheBow(Humanoid instance, Character targetCreature, StaticTarget targetStatic) {  return default; }
        public static void RestoreNativeWeapons(Humanoid humanoid) {  }
        public static void StashNativeWeapons(Container bag, Humanoid humanoid) {  }
        public static void StockQuiver(Container bag, Humanoid humanoid) {  }
        public static string TriggerFor(object p0) {  return default; }
    }
}
