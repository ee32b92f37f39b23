using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class MultiplayerTweaks
    {
        public static Synced<string> Arrival;
        public static Synced<string> Pings;
        public static Synced<string> PlacePins;
        public static Synced<string> Pvp;
        public static PlayerOption<bool> SkipValkyrie;
        public static PlayerOption<bool> TutorialsRead;
    }
}
