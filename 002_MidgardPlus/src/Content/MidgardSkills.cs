using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class MidgardSkills
    {
        public static bool Active;
        public static int Breathing;
        /// <summary>How much longer a breath lasts: 1 without the Breathing skill, up to twice as long at its top level.</summary>
        public static float BreathMultiplier()
        {
            Player player = Player.m_localPlayer;
            if (!Active || Breathing == 0 || player == null) return 1f;
            return 1f + player.GetSkills().GetSkillFactor((Skills.SkillType)Breathing);
        }
        public static float Factor(object packhorse) {  return default; }
        public static Skills.SkillType Packhorse;
        public static void Tick() { }
    }
}
