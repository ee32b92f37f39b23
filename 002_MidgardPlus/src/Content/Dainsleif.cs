using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    public static partial class Dainsleif
    {
        public static object Bite(float dmg) {  return default; }
        public static void Show(string cast, Vector3 muzzle) {  }
        public static void Tick() {  }
    }
}
