using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class BossFx
    {
        /// <summary>True where nobody watches: a dedicated server.</summary>
        public static bool NoScreen() => ZNet.instance != null && ZNet.instance.IsDedicated();
    }
}
