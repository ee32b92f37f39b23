using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Api
{
    public static partial class CastKind
    {
        public static object Area;
        public static object Shot;
        public static object Show;
    }
}
