using UnityEngine;

namespace MidgardPlus.Api
{
    /// <summary>Marks what an add-on's cast made: whose it is, whether it may hit players, the skill it raises, its stagger and the status it gives on a hit.</summary>
    public partial class ApiMark : MonoBehaviour
    {
        public Player Caster;
        public bool HitPlayers;
        public Skills.SkillType Skill;
        public float Stagger = 1f;
        public int Status;
    }
}
