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
        /// <summary>The local player's level in one of these skills as a share of its top level; 0 while they are off.</summary>
        public static float Factor(object packhorse)
        {
            Player player = Player.m_localPlayer;
            if (!Active || player == null || packhorse is not Skills.SkillType skill || skill == Skills.SkillType.None) return 0f;
            return player.GetSkills().GetSkillFactor(skill);
        }
        public static Skills.SkillType Packhorse;
        public static void Tick() { }
    }
}
