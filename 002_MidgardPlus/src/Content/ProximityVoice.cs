using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class ProximityVoice
    {
        public static string DeviceShown(string p0) {  return default; }
        public static void PlaceMarks() {  }
        public static void RegisterRpcs() {  }
        public static void Reset() {  }
        public static void Tick() {  }
        public static string Cycle(string p0) {  return default; }
    }
}
