using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class FireLetters
    {
        public static float Height;
        public static string Runes(object text) {  return default; }
        public static List<Vector2[]> Shapes(string text, float p1, int mostShapes) { return new List<Vector2[]>(); }
        public static float Width(string text) {  return default; }
    }
}
