using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class Plans
    {
        public static bool Active;
        public static bool Allowed;
        public static void Complete(Piece plan) {  }
        public static bool IsPlan(Component piece) {  return default; }
        public static void Mark(Piece made) {  }
        public static void Tick() { }
    }
}
