/*
 * Gives DoorAssist a Tick method with an empty body, so each call returns with no effect.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus
{
    internal static partial class DoorAssist
    {
        public static void Tick() { }
    }
}
