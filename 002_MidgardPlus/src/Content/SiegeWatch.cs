using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class SiegeWatch
    {
        /// <summary>Time left as minutes and seconds, like 4:05; hours first past an hour, like 1:02:30.</summary>
        public static string Clock(float seconds)
        {
            int total = Mathf.Max(0, Mathf.CeilToInt(seconds));
            int h = total / 3600, m = total / 60 % 60, s = total % 60;
            return h > 0 ? h + ":" + m.ToString("00") + ":" + s.ToString("00") : m + ":" + s.ToString("00");
        }
        /// <summary>Whether a ZDO is a creature that came with a siege's raiders.</summary>
        public static bool IsRaider(ZDO zdo) => zdo != null && zdo.GetBool(Sieges.RaiderKey);
    }
}
