using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class PackMap
    {
        public static void Register() {  }
        /// <summary>The map pack's tick: the server map share.</summary>
        public static void Tick() => MapShare.Tick();
    }
}
