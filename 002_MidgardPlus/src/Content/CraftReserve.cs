using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    public static partial class CraftReserve
    {
        public static int Count(Vector3 position, float range, string name, int quality) {  return default; }
        public static int Kept(Vector3 position, float range, string name) {  return default; }
        public static List<string> Names(string sharedName) {  return default; }
        public static int Take(Vector3 position, float range, string name, int wanted) {  return default; }
    }
}
