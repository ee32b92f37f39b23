/*
 * Keeps the season's keepsakes in All and tells, by their Short names, whether a set of found
 * names covers them all.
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
    internal static partial class Vetr
    {
        public static Keepsake[] All = new Keepsake[0];
        /// <summary>Whether every keepsake of the season has been found.</summary>
        public static bool Complete(HashSet<string> seen)
        {
            // With no keepsakes listed the answer is false rather than true. If All holds a and b
            // and seen holds only a, then b ends the loop and it returns false.
            if (seen == null || All.Length == 0) return false;
            foreach (Keepsake keepsake in All)
            {
                if (!seen.Contains(keepsake.Short)) return false;
            }
            return true;
        }
        public static bool On;
        public static void Register() {  }
        public static bool SeasonOn;
        public static HashSet<string> Seen(Player localPlayer) { return new HashSet<string>(); }
        internal partial class Keepsake
        {
            public string Short;
            public object Token;
        }
    }
}
