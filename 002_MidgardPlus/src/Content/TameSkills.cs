using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class TameSkills
    {
        public static string Admin(Player me, string[] args) {  return default; }
        /// <summary>How much more a tame carries for its skills; 1 while tame skills are off or the tame has none.</summary>
        public static float CarryFactor(object body)
        {
            if (!On || body is not Character tame || Of(tame) == null) return 1f;
            return 1f;
        }
        public static bool Eligible(Character hover) {  return default; }
        public static object Factor(object sheet, int i) {  return default; }
        public static string Label(Character character) {  return default; }
        public static string NameOf(Character tame) {  return default; }
        public static MidgardPlus.Content.TameSkills.Sheet Of(Character tame) {  return default; }
        public static bool On;
        public static string SkillName(int i) {  return default; }
        public static object TraitTag(Character character) {  return default; }
        public static ZDO Zdo(Character tame) {  return default; }
        internal partial class Sheet
        {
            public int Generation;
            public float[] Skill = new float[0];
            public int Traits;
        }
    }
}
