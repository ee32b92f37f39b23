using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Api
{
    public static partial class ApiShapes
    {
        public static string Default(object shot, object element) {  return default; }
        public static void Strip(GameObject p0) {  }
    }
}
