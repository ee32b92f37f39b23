using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class CompanionStyler
    {
        public static string CleanName(object p0) {  return default; }
        public static bool IsOpen;
    }
}
