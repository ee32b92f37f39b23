using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class VehicleLooks
    {
        public static void CopyLooks(GameObject source, Transform transform, float p2) {  }
    }
}
