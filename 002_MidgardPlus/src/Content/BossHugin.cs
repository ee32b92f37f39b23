using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class BossHugin
    {
        public static bool Show(Player player, string p1, string p2, object p3, object p4) {  return default; }
    }
}
