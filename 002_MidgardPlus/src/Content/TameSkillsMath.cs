using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class TameSkillsMath
    {
        public static float Clamp(object p0, float p1, float p2) {  return default; }
        public static object Percent(object p0) {  return default; }
        public static int Points(float p0) {  return default; }
        public static int[] TraitList = new int[0];
    }
}
