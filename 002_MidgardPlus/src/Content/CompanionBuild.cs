using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    public static partial class CompanionBuild
    {
        public static string Describe(object task) {  return default; }
        public static float DistanceTo(Container retreatFeeder, Vector3 position) {  return default; }
        public static void Do(object task, Character character, Container bag) {  }
        public static void DropExpired(Dictionary<int, float> skipUntil) {  }
        public static object Find(Character character, Container bag, float p2, Vector3 anchor, object p4) {  return default; }
        public static void GiveUp(object target, float p1) {  }
        public static object Job;
        public static string LastLook;
    }
}
