using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class CompanionBuild
    {
        public static string Describe(object task) {  return default; }
        public static float DistanceTo(Component target, Vector3 position) {  return default; }
        public static void Do(object task, Character character, Container bag) {  }
        public static void DropExpired(Dictionary<int, float> skipUntil) {  }
        public static MidgardPlus.Content.CompanionBuild.Task Find(Character character, Container bag, float p2, Vector3 anchor, object p4) {  return default; }
        public static void GiveUp(object target, float p1) {  }
        public enum Job { None, Repair }
        public static string LastLook;
        internal partial class Task
        {
            public CompanionBuild.Job Job;
            public Container Target;
        }
    }
}
