using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Skills stop rising at the cap for the number of bosses the world has beaten: the first cap with none, the
    /// next with one, and so on; past the end of the list they are free. A level already above the cap stays.
    /// </summary>
    [HarmonyPatch]
    internal static partial class SkillCaps
    {
        public static Synced<string> CapsByBoss;

        /// <summary>The cap now, or -1 when skills are free.</summary>
        internal static float Cap()
        {
            string[] caps = (CapsByBoss?.Value ?? "").Split(',');
            int beaten = Sieges.BossesBeaten();
            if (CapsByBoss == null || CapsByBoss.Value.Trim().Length == 0 || beaten >= caps.Length) return -1f;
            return float.TryParse(caps[beaten].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float cap) ? cap : -1f;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Skills), "RaiseSkill")]
        private static bool Capped(Skills __instance, Skills.SkillType __0, out float __state)
        {
            __state = Cap();
            if (__state < 0f || __instance.GetSkillLevel(__0) < __state) return true;
            __state = -1f;
            return false;
        }

        /// <summary>A rise from under the cap that went past it stops at it.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Skills), "RaiseSkill")]
        private static void Stop(Skills __instance, Skills.SkillType __0, float __state)
        {
            Skills.Skill skill = __state >= 0f ? __instance.GetSkill(__0) : null;
            if (skill != null && skill.m_level > __state) skill.m_level = __state;
        }
    }
}
