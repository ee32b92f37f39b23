using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    public static partial class ReserveMath
    {
        public static List<KeyValuePair<string, int>> Parse(string raw, List<string> unread) {  return default; }
        public static string Squash(string name) {  return default; }
    }
}
