using System.Globalization;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Companion experience and levels ("Companion levels"). Work and meals earn XP, sent to the
    /// machine that simulates the companion (MP_CompanionXp); it keeps the XP (MP_CompanionXpHeld)
    /// and the level (MP_CompanionLevel) on the ZDO and tells every peer of a new level
    /// (MP_CompanionLevelUp). Each level adds 5% health and works and swings 5% quicker.
    /// </summary>
    internal static partial class CompanionLevels
    {
        internal static Synced<bool> Enabled;
        internal static Synced<float> XpMultiplier;
        internal static Synced<int> MaxLevel;
        internal static Synced<float> DeathXpLoss;
        internal static Synced<bool> KeepGear;

        internal const string XpKey = "MP_CompanionXpHeld";
        internal const string LevelKey = "MP_CompanionLevel";

        private const float PerLevel = 0.05f;

        public static bool On
        {
            get { return Enabled != null && Enabled.Value; }
        }

        /// <summary>"Companions keep their gear": on death the gear stays with the companion's record.</summary>
        public static bool GearKeep
        {
            get { return KeepGear != null && KeepGear.Value; }
        }

        /// <summary>XP needed to go from this level to the next: 20 for the first, 20 more for each after.</summary>
        internal static float Need(int level)
        {
            return 20f * (level + 1);
        }

        internal static int LevelOf(ZDO zdo)
        {
            return zdo == null ? 0 : zdo.GetInt(LevelKey, 0);
        }

        private static int Level(Character character)
        {
            ZNetView view = character != null ? character.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() ? LevelOf(view.GetZDO()) : 0;
        }

        /// <summary>The companion earned XP: sent to the machine that simulates it.</summary>
        public static void Earn(Character character, float amount)
        {
            if (!On || character == null || amount <= 0f)
            {
                return;
            }
            ZNetView view = character.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                view.InvokeRPC("MP_CompanionXp", amount * (XpMultiplier != null ? XpMultiplier.Value : 1f));
            }
        }

        /// <summary>On the owning machine: the XP is added, and each level it fills is reached.</summary>
        public static void Receive(Character character, ZNetView nview, float amount)
        {
            if (!On || character == null || nview == null || !nview.IsValid() || !nview.IsOwner() || character.IsDead())
            {
                return;
            }
            ZDO zdo = nview.GetZDO();
            int level = LevelOf(zdo);
            int most = MaxLevel != null ? MaxLevel.Value : 10;
            float xp = zdo.GetFloat(XpKey, 0f) + amount;
            while (level < most && xp >= Need(level))
            {
                xp -= Need(level);
                level++;
                zdo.Set(LevelKey, level);
                nview.InvokeRPC(ZNetView.Everybody, "MP_CompanionLevelUp", level);
            }
            zdo.Set(XpKey, level >= most ? 0f : xp);
            CompanionFeeder.ApplyMaxHealth(character, nview);
        }

        /// <summary>Every peer: a new level is told to its owner.</summary>
        public static void Celebrate(Character character, int level)
        {
            if (character == null)
            {
                return;
            }
            Plugin.Log.LogInfo(character.m_name + " reached level " + level.ToString(CultureInfo.InvariantCulture) + ".");
            ZNetView view = character.GetComponent<ZNetView>();
            Player local = Player.m_localPlayer;
            if (local != null && view != null && view.IsValid() && CompanionDismiss.BelongsTo(view.GetZDO(), local))
            {
                local.Message(MessageHud.MessageType.TopLeft, Loc.T("compa_level_up", CompanionFight.Named(character), level));
            }
        }

        /// <summary>On death: with "Companion death XP loss" the share of its XP is lost.</summary>
        public static void Tell(ZDO zdo, bool died)
        {
            if (!On || zdo == null || !died || DeathXpLoss == null)
            {
                return;
            }
            zdo.Set(XpKey, zdo.GetFloat(XpKey, 0f) * (1f - Mathf.Clamp01(DeathXpLoss.Value)));
        }

        public static float HealthFactor(ZDO zdo)
        {
            return On ? 1f + PerLevel * LevelOf(zdo) : 1f;
        }

        public static float WorkSeconds(Character character, float seconds)
        {
            return On ? seconds / (1f + PerLevel * Level(character)) : seconds;
        }

        public static float SwingSeconds(Character character, float seconds)
        {
            return WorkSeconds(character, seconds);
        }

        /// <summary>"Level N (xp/need XP)" for hovers and boards; empty while levels are off.</summary>
        public static string HoverLine(ZDO zdo)
        {
            if (!On || zdo == null)
            {
                return string.Empty;
            }
            int level = LevelOf(zdo);
            return Loc.T("compa_level_line", level, Mathf.FloorToInt(zdo.GetFloat(XpKey, 0f)), Mathf.RoundToInt(Need(level)));
        }

        /// <summary>Every 10 s: a level stored above the most allowed is brought down to it.</summary>
        public static void Watch(Character character, ZNetView nview)
        {
            if (!On || nview == null || !nview.IsValid() || !nview.IsOwner() || MaxLevel == null)
            {
                return;
            }
            ZDO zdo = nview.GetZDO();
            if (LevelOf(zdo) > MaxLevel.Value)
            {
                zdo.Set(LevelKey, MaxLevel.Value);
                CompanionFeeder.ApplyMaxHealth(character, nview);
            }
        }

        /// <summary>Every 4 s: one point of health back per level.</summary>
        public static void Regen(Character character)
        {
            if (!On || character == null || character.IsDead())
            {
                return;
            }
            int level = Level(character);
            if (level > 0 && character.GetHealthPercentage() < 1f)
            {
                character.Heal(level, false);
            }
        }

        // Gear by level belongs to the gear feature, not held here.
        public static void Dress(Character character, Humanoid humanoid, Container bag, Role role) { }
    }
}
