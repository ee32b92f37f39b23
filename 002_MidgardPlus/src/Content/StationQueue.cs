using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class StationQueue
    {
        public static bool Edit(ZNetView view, Component station, Func<Plan, Plan?> change) {  return default; }
        public static bool Find(ZNetView view, Component station, out Head head) { head = default; return default; }
        public static ItemDrop InputFor(Component station, object prefab) {  return default; }
        public static List<ItemDrop> Inputs(Component station) { return new List<ItemDrop>(); }
        public static string Name(ItemDrop input) {  return default; }
        public static bool On;
        public static Plan? Read(ZNetView view) {  return default; }
        internal partial class Plan
        {
            public List<StationQueue.Line> Lines = new List<StationQueue.Line>();
            public bool Repeat;
        }
        internal partial class Line
        {
            public int Amount;
            public string Prefab;
        }
        internal partial class Head
        {
            public float Amount;
            public float Done;
            public bool Finished;
            public ItemDrop Input;
        }
    }
}
