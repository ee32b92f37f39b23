using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class VillageStart
    {
        public static bool Offered;
        public static bool Place(ZoneSystem zones) {  return default; }
    }
}
