using Jotunn.Configs;
using Jotunn.Managers;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The mod's own skills ("New skills"): Breathing, raised under water, makes a breath last longer, and
    /// Packhorse, raised riding with a heavy load, lets a mount carry more. "New skill strength" scales what
    /// a skill at its top level gives.
    /// </summary>
    internal static partial class MidgardSkills
    {
        /// <summary>"New skills".</summary>
        internal static Synced<bool> Enabled;

        /// <summary>"New skill strength".</summary>
        internal static Synced<float> Strength;

        /// <summary>Whether the skills rise and give their bonus, as the setting stood at the last tick.</summary>
        public static bool Active;
        public static Skills.SkillType Breathing;
        public static Skills.SkillType Packhorse;

        /// <summary>The skills join the game's, whether or not they are on.</summary>
        internal static void Register()
        {
            Breathing = SkillManager.Instance.AddSkill(new SkillConfig { Identifier = "midgardplus.breathing", Name = Loc.Token("skill_breathing"), Description = Loc.Token("skill_breathing_desc") });
            Packhorse = SkillManager.Instance.AddSkill(new SkillConfig { Identifier = "midgardplus.packhorse", Name = Loc.Token("skill_packhorse"), Description = Loc.Token("skill_packhorse_desc") });
        }

        /// <summary>How much longer a breath lasts: 1 without the Breathing skill, 1 plus the skill strength at its top level.</summary>
        public static float BreathMultiplier()
        {
            return 1f + Factor(Breathing);
        }

        /// <summary>The local player's level in one of these skills as a share of its top level, times the skill strength; 0 while they are off.</summary>
        public static float Factor(object packhorse)
        {
            Player player = Player.m_localPlayer;
            if (!Active || player == null || packhorse is not Skills.SkillType skill || skill == Skills.SkillType.None) return 0f;
            return player.GetSkills().GetSkillFactor(skill) * (Strength != null ? Strength.Value : 1f);
        }

        /// <summary>The skills follow the setting, the server's once it has come.</summary>
        public static void Tick()
        {
            Active = Enabled != null && Enabled.Value;
        }
    }
}
