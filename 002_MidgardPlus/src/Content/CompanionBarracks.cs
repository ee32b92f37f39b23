using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    public static partial class CompanionBarracks
    {
        public static void Ask(ZDOID barrHouseId) {  }
        public static object Facing(string arg) {  return default; }
        public static bool On;
        public static void Register() {  }
        public static void ReportGone(ZDO p0, Character character, bool p2) {  }
        public static Vector3 SpotNear(Vector3 at, object p1) {  return default; }
    }
}
