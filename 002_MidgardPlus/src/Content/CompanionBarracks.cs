using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class CompanionBarracks
    {
        /// <summary>The way a barracks faces, from its yaw in degrees as sent with an order; straight ahead when none is given.</summary>
        public static Quaternion Facing(string arg)
        {
            return float.TryParse(arg, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float yaw)
                ? Quaternion.Euler(0f, yaw, 0f) : Quaternion.identity;
        }
        public static void Register() {  }
        /// <summary>A spot on the ground 2 m before the barracks, the way it faces.</summary>
        public static Vector3 SpotNear(Vector3 at, Quaternion facing)
        {
            return Companion.SafeGround(at + facing * Vector3.forward * 2f);
        }
    }
}
