// Stand-in for Jotunn's Jotunn.Configs.SkillConfig: a mod's own skill by its identifier, its name and what it does.
namespace Jotunn.Configs
{
    public partial class SkillConfig
    {
        public string Identifier;
        public string Name;
        public string Description;
        public Skills.SkillType UID;
    }
}
