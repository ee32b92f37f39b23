using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Tame skills ("Tame skills"): a tame rolls five skills of 0 to 100 when it is tamed - vitality,
    /// strength, swiftness, endurance, toughness - kept in its ZDO with its trait bits and generation.
    /// Each skill gives up to "Tame skill strength" more of what it names at 100; the strength skill
    /// lets a mount carry more. Admins see, set and reroll them with the tameskills command.
    /// </summary>
    internal static partial class TameSkills
    {
        internal static Synced<bool> Enabled;
        internal static Synced<float> Strength;

        internal const string SkillsKey = "MP_TameSkills";
        internal const string TraitsKey = "MP_TameTraits";
        internal const string GenerationKey = "MP_TameGeneration";

        /// <summary>A wild tame's skills are rolled up to this.</summary>
        private const float WildMost = 25f;

        private static readonly string[] Names = { "vitality", "strength", "swiftness", "endurance", "toughness" };

        /// <summary>tameskills: the sheet of the tame you point at or ride; "all N" sets every skill; "reroll" rolls them again.</summary>
        public static string Admin(Player me, string[] args)
        {
            if (!On) { return Loc.T("tameskills_admin_off"); }
            Character tame = TameWindow.Ridden();
            if (tame == null && me != null && me.GetHoverObject() != null) { tame = me.GetHoverObject().GetComponentInParent<Character>(); }
            if (tame == null || !Eligible(tame)) { return Loc.T("tamewin_none"); }
            string word = args != null && args.Length > 1 ? args[1].ToLowerInvariant() : "";
            if (word == "reroll") { Roll(tame); }
            else if (word == "all" && args.Length > 2 && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                Sheet sheet = Of(tame) ?? new Sheet();
                for (int i = 0; i < 5; i++) { sheet.Skill[i] = TameSkillsMath.Clamp(value, 0f, 100f); }
                Save(tame, sheet);
            }
            Sheet now = Of(tame);
            if (now == null) { return Loc.T("tameskills_admin_unrolled", NameOf(tame)); }
            StringBuilder line = new StringBuilder(NameOf(tame)).Append(':');
            for (int i = 0; i < 5; i++) { line.Append(' ').Append(SkillName(i)).Append(' ').Append(TameSkillsMath.Points(now.Skill[i])); }
            return line.ToString();
        }

        /// <summary>How much more a tame carries for its skills; 1 while tame skills are off or the tame has none.</summary>
        public static float CarryFactor(object body)
        {
            if (!On || body is not Character tame || Of(tame) == null) return 1f;
            return Factor(Of(tame), 1);
        }

        /// <summary>A living tame with a Tameable and a ZDO.</summary>
        public static bool Eligible(Character hover)
        {
            return hover != null && !hover.IsPlayer() && hover.IsTamed() && hover.GetComponent<Tameable>() != null && Zdo(hover) != null;
        }

        /// <summary>What a skill gives: 1 plus "Tame skill strength" at 100.</summary>
        public static float Factor(Sheet sheet, int i)
        {
            float strength = Strength != null ? Strength.Value : 0.5f;
            return 1f + strength * TameSkillsMath.Clamp(sheet.Skill[i], 0f, 100f) / 100f;
        }

        /// <summary>The skill line a tame's label carries: the short form of its sheet, or empty while it has none rolled.</summary>
        public static string Label(Character character)
        {
            Sheet sheet = On && character != null ? Of(character) : null;
            return sheet == null ? "" : TameWindow.Short(sheet);
        }
        public static string NameOf(Character tame) { return tame.GetHoverName(); }

        /// <summary>The tame's sheet, or null while it has none rolled.</summary>
        public static MidgardPlus.Content.TameSkills.Sheet Of(Character tame)
        {
            ZDO zdo = Zdo(tame);
            string text = zdo != null ? zdo.GetString(SkillsKey, "") : "";
            if (text == "") { return null; }
            string[] parts = text.Split(';');
            Sheet sheet = new Sheet { Traits = zdo.GetInt(TraitsKey, 0), Generation = zdo.GetInt(GenerationKey, 0) };
            for (int i = 0; i < 5 && i < parts.Length; i++)
            {
                float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out sheet.Skill[i]);
            }
            return sheet;
        }

        public static bool On => Enabled != null && Enabled.Value;

        public static string SkillName(int i) { return Loc.T("tameskills_" + Names[i]); }
        /// <summary>The trait words written after a tame's name on its label, each in its trait's colour; empty without traits.</summary>
        public static string TraitTag(Character character)
        {
            Sheet sheet = On && character != null ? Of(character) : null;
            if (sheet == null) { return ""; }
            StringBuilder tag = new StringBuilder();
            for (int i = 0; i < TameSkillsMath.TraitList.Length; i++)
            {
                if ((sheet.Traits & TameSkillsMath.TraitList[i]) == 0) { continue; }
                tag.Append(" <color=#").Append(ColorUtility.ToHtmlStringRGB(TamePreview.TraitColours[i])).Append('>')
                    .Append(Loc.T("tameskills_trait_" + TraitWords[i])).Append("</color>");
            }
            return tag.ToString();
        }

        /// <summary>The trait words' keys, in the order of TameSkillsMath.TraitList.</summary>
        private static readonly string[] TraitWords = { "swift", "tough", "tireless", "mighty" };

        public static ZDO Zdo(Character tame)
        {
            ZNetView view = tame != null ? tame.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        /// <summary>A wild tame's sheet: each skill rolled between 0 and 25, no traits, generation 0.</summary>
        internal static void Roll(Character tame)
        {
            Sheet sheet = new Sheet();
            for (int i = 0; i < 5; i++) { sheet.Skill[i] = UnityEngine.Random.Range(0f, WildMost); }
            Save(tame, sheet);
        }

        private static void Save(Character tame, Sheet sheet)
        {
            ZDO zdo = Zdo(tame);
            if (zdo == null) { return; }
            string[] parts = new string[5];
            for (int i = 0; i < 5; i++) { parts[i] = sheet.Skill[i].ToString("0.##", CultureInfo.InvariantCulture); }
            zdo.Set(SkillsKey, string.Join(";", parts));
            zdo.Set(TraitsKey, sheet.Traits);
            zdo.Set(GenerationKey, sheet.Generation);
        }

        internal partial class Sheet
        {
            public int Generation;
            public float[] Skill = new float[5];
            public int Traits;
        }
    }

    /// <summary>A creature tamed while tame skills are on rolls its sheet.</summary>
    [HarmonyLib.HarmonyPatch]
    internal static class TameSkillsPatches
    {
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(Tameable), nameof(Tameable.Tame))]
        private static void Tamed(Tameable __instance)
        {
            Character tame = __instance.GetComponent<Character>();
            if (TameSkills.On && TameSkills.Eligible(tame) && TameSkills.Of(tame) == null) { TameSkills.Roll(tame); }
        }
    }
}
