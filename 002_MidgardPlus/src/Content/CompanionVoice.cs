using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class CompanionVoice
    {
        public static void Battle(Character self) {  }
        public static void Remark(Character character, object p1) {  }
        public static void Tick() { }
    }
}
