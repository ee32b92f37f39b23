// Tests of 002_MidgardPlus's test pilot, run through the plugin as the host loads it: its siege suite,
// whose siege answers come from the mod's diagnostics and whose raid ends with the game's stopevent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MidgardPlus;
using MidgardPlus.Content;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Drives a hosted game through one siege scenario. It enables the mod's siege, village,
    /// faction and diplomacy settings and starts a host session. It then sends an Ulfhednar raid at
    /// the nearest village and waits for that raid to end. Finally it runs the pilot's sieges
    /// command and checks the last three lines the pilot logged. The game collection fixture
    /// supplies those captured logs, and the finally block restores the frame length, stops the
    /// session and sets every toggle to false.
    /// </summary>
    [Collection("game")]
    public class MidgardPilotTests
    {
        private readonly Game game;
        public MidgardPilotTests(Game game) { this.game = game; }

        private static void Set<T>(Synced<T> setting, T value) => setting.Entry.Value = value;

        [Fact]
        public void TheTestPilotsSiegeSuitePasses()
        {
            Set(Sieges.Enabled, true);
            Set(Sieges.Wealth, true);
            Set(Village.Enabled, true);
            Set(Factions.Enabled, true);
            Set(FactionBook.More, true);
            Set(Diplomacy.Enabled, true);
            Set(FactionWar.Enabled, true);
            // Saved so the finally block can restore the frame step after the run below raises it
            // to half a second.
            float frame = Engine.FrameSeconds;
            try
            {
                GameStart.Start(GameStart.Role.Host, Game.FreePort(), "Tester", "PilotSieges");
                // Waits up to 20 for both a local player and generated locations, since the
                // village lookup below reads the location instances.
                Assert.True(Engine.RunUntil(() => Player.m_localPlayer != null && ZoneSystem.instance.LocationsGenerated, 20));
                Engine.FrameSeconds = 0.5f;
                // An Ulfhednar village for the tribute: their riders sent at the nearest village, left to take it.
                Vector3 home = Player.m_localPlayer.transform.position;
                // Picks the MP_Village instance nearest the world origin by horizontal distance,
                // not the one nearest the player; First throws if no village was generated.
                Vector3 village = ZoneSystem.instance.m_locationInstances.Values.Where(i => i.m_location.m_prefabName == "MP_Village")
                    .OrderBy(i => Utils.LengthXZ(i.m_position)).First().m_position;
                // Stands the player 3 units east of the village and runs 3 before the raid command
                // is issued from there.
                Player.m_localPlayer.transform.position = village + new Vector3(3f, 0f, 0f);
                Engine.Run(3);
                global::Console.instance.TryRunCommand("villages raid ulfhednar");
                // The player returns home, so the raid plays out without them, and the wait
                // requires the random event to clear within 20.
                Player.m_localPlayer.transform.position = home;
                Assert.True(Engine.RunUntil(() => RandEventSystem.instance.GetCurrentRandomEvent() == null, 20));
                global::Console.instance.TryRunCommand("pilot sieges");
                // The pilot counts as finished once Instance becomes null, with up to 120 allowed
                // for the whole suite.
                Assert.True(Engine.RunUntil(() => TestPilot.Instance == null, 120, 0));
                // TakeLast keeps log order, so the three lines are the base and threat trial, the
                // raid trial and the tribute trial; fewer than three make the indexing throw.
                List<string> trials = game.Logs.Where(l => l.Contains("Test pilot sieges, ")).TakeLast(3).ToList();
                Assert.Contains("test base and threat: passed", trials[0]);
                // A point for each 100 coins' worth in the four chests of 999 coins (and whatever else they took).
                Match threat = Regex.Match(trials[0], @"threat_1=Siege threat here: (\d+) of 100, from (\d+) coins' worth in 4 container\(s\)\.");
                Assert.True(threat.Success && int.Parse(threat.Groups[2].Value) >= 3996);
                // Integer division drops the remainder, so 4150 coins' worth must report a threat
                // of 41.
                Assert.Equal(int.Parse(threat.Groups[2].Value) / 100, int.Parse(threat.Groups[1].Value));
                Assert.Contains("raid 4 ulfhednar: passed", trials[1]);
                Assert.Contains("event=mp_siege_raid", trials[1]);
                Assert.Contains("warnings=the Ulfhednar march on you with 5 raiders.", trials[1]);
                Assert.Contains("raiders_seen=5 | starred=5 | faction_raiders=5 | warlords=1", trials[1]);
                Assert.Contains("event_after_stop=none", trials[1]);
                Assert.Contains("envy at dawn and tribute: passed", trials[2]);
                Assert.Contains("tribute_standing=0 -> 5", trials[2]);
            }
            finally
            {
                Engine.FrameSeconds = frame;
                GameStart.Stop();
                Set(Sieges.Enabled, false);
                Set(Sieges.Wealth, false);
                Set(Village.Enabled, false);
                Set(Factions.Enabled, false);
                Set(FactionBook.More, false);
                Set(Diplomacy.Enabled, false);
                Set(FactionWar.Enabled, false);
            }
        }
    }
}
