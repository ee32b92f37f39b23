using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Core
{
    /// <summary>See-through sails: how much of the sails the player sees through, 0 for none (the player's own option).</summary>
    internal static partial class ClearSails
    {
        internal static PlayerOption<float> See;

        public static float Strength() => See == null ? 0f : Mathf.Clamp(See.Value, 0f, 0.9f);
    }
}
