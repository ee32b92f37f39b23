using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class Flashbang
    {
        public static bool IsFlashbang(Projectile instance) {  return default; }
        public static void Landed(Vector3 hitPoint) {  }
        public static void Register() {  }
        public static void Tick() { }
    }
}
