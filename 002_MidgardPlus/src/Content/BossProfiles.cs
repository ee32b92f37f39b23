using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class BossProfiles
    {
        public static BossProfile ForPrefab(string p0) {  return default; }
        public static BossProfile Get(string p0) {  return default; }
    }
}
