using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class CompanionLabour
    {
        public static string Describe(object labour) {  return default; }
        public static float DistanceTo(object labour, Vector3 position) {  return default; }
        public static MidgardPlus.Content.CompanionLabour.Job Find(Character character, Humanoid humanoid, Container bag, Vector3 centre, float limit, object p5, HashSet<string> wanted, Character threat, out string labourRefusal) { labourRefusal = default; return default; }
        public static CraftingStation FindMender(Container bag, Humanoid humanoid, Vector3 position, object p3, long ownerId) {  return default; }
        public static void GiveUpOn(object target, float unreachableSeconds) {  }
        public static bool HasBrokenTool(Container bag, Humanoid humanoid) {  return default; }
        public static bool HasTool(Container bag, Humanoid humanoid) {  return default; }
        public static int Mend(Container bag, Humanoid humanoid, Vector3 position, out string refused) { refused = default; return default; }
        public static bool NeedsMending(Container bag, Humanoid humanoid) {  return default; }
        public static bool Swing(Character character, Humanoid humanoid, Container bag, object labour, out ItemDrop.ItemData broken) { broken = default; return default; }
        public static object Tool(Container bag, Humanoid humanoid, object skillType) {  return default; }
        internal partial class Job
        {
            public bool Mine;
            public Component Target;
        }
    }
}
