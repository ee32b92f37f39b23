using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>"Fight from the saddle": the rider's attack key is his own, and the mount does not bite for it.</summary>
    internal static partial class MountsFight
    {
        internal static Synced<bool> Setting;

        public static bool On(Player player) { return player != null && Setting != null && Setting.Value; }
    }
}
