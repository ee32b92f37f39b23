using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Api
{
    public static partial class CastAim
    {
        public static object Aim;
        public static object Attacker;
        public static object Self;
        public static object Sky;
        public static object Target;
    }
}
