using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>The combat skills' bonuses as other features read them.</summary>
    internal static partial class CombatSkills
    {
        /// <summary>
        /// Extra seconds for the double-tap dodge window. The dodge skill's bonuses are not in this
        /// code, so there is none.
        /// </summary>
        public static float TapWindowBonus() { return 0f; }
    }
}
