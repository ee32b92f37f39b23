using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    public static partial class StationQueue
    {
        public static bool Edit(ZNetView view, Component station, Func<Plan, Plan?> change) {  return default; }
        public static bool Find(ZNetView p0, Component station, out object head) { head = default; return default; }
        public static ItemDrop InputFor(Component station, object prefab) {  return default; }
        public static List<ItemDrop> Inputs(Component station) {  return default; }
        public static string Name(ItemDrop input) {  return default; }
        public static bool On;
        public static Plan? Read(ZNetView view) {  return default; }
    }
}
