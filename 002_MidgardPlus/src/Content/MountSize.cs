using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class MountSize
    {
        public static void Cheer(Rideable rideable) {  }
        public static string Describe(Rideable rideable) {  return default; }
        public static bool Fit(Rideable rideable) {  return default; }
        public static void Forget(Rideable rideable) {  }
        public static void Fresh() {  }
        public static void Settle(List<Rideable> live) {  }
    }
}
