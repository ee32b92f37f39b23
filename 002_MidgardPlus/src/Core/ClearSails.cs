using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Core
{
    internal static partial class ClearSails
    {
        public static float Strength() {  return default; }
    }
}
