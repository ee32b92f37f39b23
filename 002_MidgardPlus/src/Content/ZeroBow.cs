/*
 * Holds a Quiet flag, false until set, and a Tick method whose empty body does nothing.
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
    internal static partial class ZeroBow
    {
        public static bool Quiet;
        public static void Tick() {  }
    }
}
