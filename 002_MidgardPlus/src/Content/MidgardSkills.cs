using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class MidgardSkills
    {
        public static bool Active;
        public static int Breathing;
        public static float BreathMultiplier() {  return default; }
        public static float Factor(object packhorse) {  return default; }
        public static Skills.SkillType Packhorse;
        public static void Tick() { }
    }
}
