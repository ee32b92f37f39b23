using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class ReserveMath
    {
        public static Dictionary<string, int> Parse(string raw, List<string> unread) { return new Dictionary<string, int>(); }
        public static string Squash(string name) {  return default; }
    }
}
