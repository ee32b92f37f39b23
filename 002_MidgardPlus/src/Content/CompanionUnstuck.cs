using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal partial class CompanionUnstuck
    {
        public static bool On;
        public void Steer(Character character, MonsterAI ai) {  }
        public bool Stepping;
        public bool Tick(Character character, Vector3 goal, bool wants, Player p3, bool p4) {  return default; }
    }
}
