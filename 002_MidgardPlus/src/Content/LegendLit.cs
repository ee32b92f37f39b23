using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class LegendLit
    {
        public static int Darken(GameObject p0) {  return default; }
        public static readonly int Emission = Shader.PropertyToID("_EmissionColor");
        public static void Emit(Renderer r, Color p1) {  }
        public static void Publish(Player me, string key, float shine, ref float sent, ref float sentAt) {  }
        public static float Read(object player, int rightRead) {  return default; }
    }
}
