// 002 MidgardPlus's world jobs that wait on the stand-in's clock: the night host's riders, run from the plugin's start.
using System.Linq;
using MidgardPlus.Content;
using UnityEngine;
using Xunit;

namespace Tests
{
    public partial class MidgardWorldTests
    {
        /// <summary>
        /// Ulfhednar riders against a village. A threat made at midday sends nothing, and night
        /// brings the raid event.
        /// </summary>
        [Fact]
        public void TheUlfhednarThreateningAVillageRideOnlyAtNight()
        {
            using (new Villages())
            {
                Set(Factions.Enabled, true);
                Set(FactionBook.More, true);
                Set(FactionWar.Enabled, true);
                Set(SettlementSiege.RaidChance, 100);
                try
                {
                    Host();
                    Vector3 plain = Sites("MP_Village").OrderBy(p => Utils.LengthXZ(p.m_position)).First().m_position;
                    GoTo(plain + new Vector3(3f, 0f, 0f));
                    // Midday, the game's time of day.
                    EnvMan.instance.m_debugTimeOfDay = true;
                    // With m_debugTimeOfDay on, m_debugTime fixes the hour; 0.5 is midday and 0.9
                    // is night.
                    EnvMan.instance.m_debugTime = 0.5f;
                    // flip hands the village to the Ashen Host, so the Ulfhednar threaten a
                    // village of another side.
                    Run("villages flip");
                    Assert.Equal("villages threat done: the village is held by the Ashen Host at level 0.", Run("villages threat ulfhednar").Single());
                    // 35 seconds of frames at midday pass without an event, even with the raid
                    // chance at 100.
                    Engine.RunSeconds(35f);
                    Assert.Null(RandEventSystem.instance.GetCurrentRandomEvent());

                    // Night falls: they set out.
                    EnvMan.instance.m_debugTime = 0.9f;
                    Assert.True(Engine.RunUntil(() => RandEventSystem.instance.GetCurrentRandomEvent()?.m_name == SettlementSiege.RaidName, 20), "no riders came at night");
                    Assert.Contains(game.Logs, l => l.Contains("set out against the village at " + Mathf.RoundToInt(plain.x)));
                }
                finally
                {
                    // RaidChance goes back to 10, the value the other tests also put back.
                    Set(FactionWar.Enabled, false);
                    Set(FactionBook.More, false);
                    Set(SettlementSiege.RaidChance, 10);
                }
            }
        }
    }
}
