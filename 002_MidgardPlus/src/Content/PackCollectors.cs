/*
 * Puts two subsystems behind one pair of calls: Register runs Collectors and then HiddenPieces,
 * and Tick runs them in the same order.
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
    internal static partial class PackCollectors
    {
        public static void Register() { Collectors.Register(); HiddenPieces.Register(); }
        public static void Tick() { Collectors.Tick(); HiddenPieces.Tick(); }
    }
}
