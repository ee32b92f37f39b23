using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class Gelgja
    {
        public static Character Rise(object made, Player player, Vector3 at, Vector3 facing, object health) {  return default; }
    }
}
