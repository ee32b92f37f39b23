// Stand-in for Jotunn's Jotunn.Managers.SkillManager: a mod's own skill gets a skill type of its own, worked
// out from its identifier (the same on every machine), and is kept by that identifier.
using System.Collections.Generic;
using Jotunn.Configs;

namespace Jotunn.Managers
{
    public partial class SkillManager
    {
        private static SkillManager _instance;
        private readonly Dictionary<string, SkillConfig> _skills = new Dictionary<string, SkillConfig>();

        public static SkillManager Instance => _instance ??= new SkillManager();

        /// <summary>Adds the skill (once per identifier) and gives its type.</summary>
        public Skills.SkillType AddSkill(SkillConfig config)
        {
            if (!_skills.TryGetValue(config.Identifier, out SkillConfig known))
            {
                config.UID = (Skills.SkillType)System.Math.Abs(config.Identifier.GetStableHashCode());
                _skills[config.Identifier] = known = config;
            }
            return known.UID;
        }

        /// <summary>The type of a skill added under that identifier; None when there is none.</summary>
        public Skills.SkillType GetSkill(string identifier) =>
            identifier != null && _skills.TryGetValue(identifier, out SkillConfig config) ? config.UID : Skills.SkillType.None;
    }
}
