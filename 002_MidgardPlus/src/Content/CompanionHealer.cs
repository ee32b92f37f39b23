using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class CompanionHealer
    {
        public static string LastLook;
        public static int TryHeal(Character character, object value, object value2, object value3) {  return default; }
    }
}
