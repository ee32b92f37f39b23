/*
 * Checks that with the mod's skills on, Breathing exists as a real skill and stretches a diving
 * breath with its level. At level 50, a 5 s breath must keep the player unhurt through 7 s under
 * water while the skill gains progress, and damage must start by 9 s. Every setting changed here
 * is put back in finally.
 */
using MidgardPlus;
using MidgardPlus.Content;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>002 MidgardPlus: the mod's own skills, Breathing under water.</summary>
    public partial class MidgardCoreTests
    {
        [Fact]
        public void WithNewSkillsOnBreathingRisesUnderWaterAndMakesABreathLast()
        {
            GameStart.Start(GameStart.Role.Host, Game.FreePort(), "Pearler");
            Player player = Player.m_localPlayer;
            GameObject hud = new GameObject("hud");
            hud.AddComponent<Hud>();
            // A 5 s breath keeps the under-water timing short. Strength 1 applies the skill at
            // full effect.
            Plugin.UnderwaterDiving.Entry.Value = true;
            Plugin.DivingBreathSeconds.Entry.Value = 5f;
            MidgardSkills.Enabled.Entry.Value = true;
            MidgardSkills.Strength.Entry.Value = 1f;
            try
            {
                Assert.NotEqual(Skills.SkillType.None, MidgardSkills.Breathing);
                Skills.Skill breathing = player.GetSkills().GetSkill(MidgardSkills.Breathing);
                breathing.m_level = 50f;
                // A full breath on land, then deep in the sea (its surface at -10).
                Engine.RunSeconds(4f);
                player.transform.position = new Vector3(0f, -20f, 0f);
                float full = player.GetHealth();
                // At level 50 a breath of 5 s lasts 7.5 s.
                Engine.RunSeconds(7f);
                Assert.Equal(full, player.GetHealth());
                // A positive accumulator shows the skill gained progress while the breath was
                // held.
                Assert.True(breathing.m_accumulator > 0f);
                Engine.RunSeconds(2f);
                // Two more seconds, 9 s in all, pass the 7.5 s breath, so health must have
                // dropped.
                Assert.True(player.GetHealth() < full);
            }
            finally
            {
                MidgardSkills.Enabled.Entry.Value = false;
                Plugin.UnderwaterDiving.Entry.Value = false;
                Plugin.DivingBreathSeconds.Entry.Value = 30f;
                Object.DestroyImmediate(hud);
                GameStart.Stop();
            }
        }
    }
}
