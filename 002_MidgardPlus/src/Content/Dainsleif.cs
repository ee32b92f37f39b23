using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class Dainsleif
    {
        public static object Bite(float dmg) {  return default; }
        public static void Show(string cast, Vector3 muzzle) {  }
        public static void Tick() {  }
        public static void Wound(Player player, Character hitOne, int many) {  }
    }
}
