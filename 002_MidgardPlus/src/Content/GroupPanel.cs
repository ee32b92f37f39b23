using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>The guild and party panel. Its window is not in this code; only its tick is called.</summary>
    internal static partial class GroupPanel
    {
        /// <summary>Runs after each network update with the guilds; the panel it would refresh is absent.</summary>
        public static void Tick() {  }
    }
}
