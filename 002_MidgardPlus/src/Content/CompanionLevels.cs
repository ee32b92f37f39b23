using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class CompanionLevels
    {
        public static void Celebrate(Character character, int level) {  }
        public static void Dress(Character character, Humanoid humanoid, Container bag, Role role) {  }
        public static void Earn(Character character, float p1) {  }
        public static bool GearKeep;
        public static float HealthFactor(ZDO zdo) {  return default; }
        public static string HoverLine(ZDO zdo) {  return default; }
        public static bool On;
        public static void Receive(Character character, ZNetView nview, float amount) {  }
        public static void Regen(Character character) {  }
        public static void SaveGear(ZNetView nview, Container bag, Humanoid humanoid) {  }
        public static float SwingSeconds(Character character, float p1) {  return default; }
        public static void Tell(ZDO p0, bool p1) {  }
        public static void Watch(Character character, ZNetView nview) {  }
        public static float WorkSeconds(Character character, float p1) {  return default; }
    }
}
