using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class ControllerUi
    {
        public static object Announce(string p0, bool interrupt) {  return default; }
        public static bool CancelPressed() {  return default; }
        public static void Focus(GameObject panel) {  }
    }
}
