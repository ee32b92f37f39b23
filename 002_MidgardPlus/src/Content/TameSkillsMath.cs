using System.Globalization;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>The plain sums behind tame skills: whole points, bounds, a factor as a percent, and the trait bits.</summary>
    internal static partial class TameSkillsMath
    {
        /// <summary>A value held between the two bounds.</summary>
        public static float Clamp(float value, float min, float max) { return Mathf.Clamp(value, min, max); }

        /// <summary>What a factor adds, as "+12 %" (or "-5 %").</summary>
        public static string Percent(float factor)
        {
            int percent = Mathf.RoundToInt((factor - 1f) * 100f);
            return (percent >= 0 ? "+" : "") + percent.ToString(CultureInfo.InvariantCulture) + " %";
        }

        /// <summary>The whole level of a skill: 37.42 is 37 points, and nothing outside 0 to 100 counts.</summary>
        public static int Points(float value) { return Mathf.FloorToInt(Clamp(value, 0f, 100f)); }

        /// <summary>The trait bits, in the order swift, tough, tireless, mighty.</summary>
        public static int[] TraitList = { 1, 2, 4, 8 };
    }
}
