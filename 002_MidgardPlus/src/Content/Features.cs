using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class Features
    {
        public static void TrackChest(CustomPiece piece) {  }
        public static void TrackFeeder(CustomPiece piece) {  }
        public static void TrackResetGround(CustomPiece piece) {  }
    }
}
