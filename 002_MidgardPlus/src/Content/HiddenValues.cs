using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class HiddenValues
    {
        public static bool IsSecret(string key, string hint, string current) {  return default; }
        public static string Mask(string p0) {  return default; }
        public static bool NameLooksSecret(string key) {  return default; }
        public static bool ValueLooksSecret(string value) {  return default; }
    }
}
