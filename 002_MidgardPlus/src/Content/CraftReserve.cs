using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class CraftReserve
    {
        public static int Count(Vector3 position, float range, string name, int quality = -1) {  return default; }
        public static int Kept(Vector3 position, float range, string name) {  return default; }
        public static List<string> Names(string sharedName) { return new List<string>(); }
        public static int Take(Vector3 position, float range, string name, int wanted) {  return default; }
    }
}
