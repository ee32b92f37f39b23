// 002 MidgardPlus's legendary powers as the game runs them: a swing's trigger spawns the bolt or the wave, the bolt
// flies into what is ahead and its hook fires; run from the plugin's start.
using System.Linq;
using MidgardPlus.Content;
using UnityEngine;
using Xunit;

namespace Tests
{
    public partial class MidgardLegendsTests
    {
        [Fact]
        public void FangsSwingLoosesABoltIntoTheFoeAheadAndItsSecondaryShakesTheFoesAround()
        {
            Host();
            try
            {
                Wield("ulfrinns_fang");
                Console("midgardplus legend grow 100");
                Player me = Player.m_localPlayer;
                Character ahead = Spawn("Greydwarf", me.transform.position + me.transform.forward * 8f);
                ahead.m_speed = ahead.m_runSpeed = 0f;
                Skills.Skill swords = me.GetSkills().GetSkill(Skills.SkillType.Swords);
                Assert.True(me.StartAttack(null, false));
                // Nothing flies before the swing's trigger.
                Assert.DoesNotContain(Object.FindObjectsOfType<Projectile>(), p => p.name.StartsWith("MP_Legend_UlfrinnsFang_Bolt"));
                Engine.RunSeconds(1.2f);
                Assert.True(ahead.GetHealth() < ahead.GetMaxHealth());
                // The bolt's hit trains the hand that loosed it.
                Assert.True(swords.m_accumulator > 0f || swords.m_level > 0f);

                Character beside = Spawn("Greydwarf", me.transform.position + Vector3.right * 3f);
                beside.m_speed = beside.m_runSpeed = 0f;
                Assert.True(me.StartAttack(null, true));
                Engine.RunSeconds(1.2f);
                Assert.True(beside.GetHealth() < beside.GetMaxHealth());
                Assert.Equal(me.GetMaxHealth(), me.GetHealth());
            }
            finally { GameStart.Stop(); }
        }

        [Fact]
        public void DainsleifsLineStrikesTheFoeAheadAndTheWoundItOpensBleedsOn()
        {
            Host();
            try
            {
                Wield("dainsleif");
                Console("midgardplus legend grow 100");
                Player me = Player.m_localPlayer;
                Character foe = Spawn("Greydwarf", me.transform.position + me.transform.forward * 5f);
                foe.m_speed = foe.m_runSpeed = 0f;
                foe.SetHealth(1000f);
                Assert.True(me.StartAttack(null, false));
                Engine.RunSeconds(0.5f);
                float struck = foe.GetHealth();
                Assert.True(struck < 1000f);
                Assert.DoesNotContain(Object.FindObjectsOfType<Projectile>(), p => p.name.StartsWith("MP_Legend_Dainsleif_Cut"));
                // No blow more, yet the wound bleeds.
                Engine.RunSeconds(2.5f);
                Assert.True(foe.GetHealth() < struck);
            }
            finally { GameStart.Stop(); }
        }
    }
}
