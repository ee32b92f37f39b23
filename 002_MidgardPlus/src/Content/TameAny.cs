using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    public static partial class TameAny
    {
        public static bool On;
        public static object Ready(Character creature, out object tame) { tame = default; return default; }
        public static object Refusal;
    }
}
