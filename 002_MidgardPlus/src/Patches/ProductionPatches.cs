using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Patches
{
    internal static partial class ProductionPatches
    {
        public static double FermenterDuration(Fermenter instance) {  return default; }
    }
}
