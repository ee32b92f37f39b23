/*
 * Register sets up HearthFloor while Tick drives HearthStands, so the two calls reach different
 * classes.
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
    internal static partial class PackHearth
    {
        public static void Register() { HearthFloor.Register(); }
        public static void Tick() { HearthStands.Tick(); }
    }
}
