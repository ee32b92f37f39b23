/*
 * Gives SeedBed a Register that does nothing and an Under query that always answers false, with
 * both outputs null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class SeedBed
    {
        public static void Register() {  }
        public static bool Under(Vector3 spot, out object p1, out object p2) { p1 = default; p2 = default; return default; }
    }
}
