/*
 * Drives the legendaries through real input, console commands and engine frames on a hosted world.
 * The bow storm needs a full bar, an open finisher stage and a draw held long enough. Rumours tell
 * and pin a legend's home once the player has stayed in its land. Skjoldr's eyes and rim grow with
 * boss kills. Hrodvitnir writes its name in fire and chains its risen wolf to the caller. Giving
 * by console either reaches a player on another machine through the server, or is refused by the
 * server unless an admin asks.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MidgardPlus;
using MidgardPlus.Content;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>002 MidgardPlus: storm, rumours, skjoldr, fire name, chain and the give to a player elsewhere, run from the plugin's start.</summary>
    public partial class MidgardLegendsTests
    {
        /// <summary>Holds the attack button (the bow's draw) for that long, then lets go.</summary>
        private static void Draw(float seconds)
        {
            // Pressing, running for the given time and then releasing mimics holding the draw; the
            // two extra frames let the release take effect before the caller checks.
            Input.Press(KeyCode.Mouse0);
            Engine.RunSeconds(seconds);
            Input.Release(KeyCode.Mouse0);
            Engine.Run(2);
        }

        [Fact]
        public void HoldingAFullDrawOnAFullBarCallsTheStormOnceTheFinisherIsOpen()
        {
            Host("Legend2");
            try
            {
                Wield("sweatys_talon");
                const string called = "The storm is called!";
                // Recording the count first means the rain check below measures only what this
                // storm drops.
                int before = LegendRainfall.Fallen;

                // Dormant: the bar is full and the draw held, but the finisher's stage is closed.
                Console("midgardplus legend fill");
                // A full 2.5-second draw is used here, so the silence that follows comes from the
                // closed stage alone.
                Draw(2.5f);
                Assert.False(Said(called));

                // Growing the legend fully is what opens the finisher.
                Console("midgardplus legend grow 100");
                // A draw let go before it was held full for long enough calls nothing.
                Draw(1.5f);
                Assert.False(Said(called));
                // The short draw left the bar's charge in place.
                Assert.True(LegendCharge.Held > 0);

                Draw(2.5f);
                Assert.True(Said(called));
                // Calling the storm spends the whole bar.
                Assert.Equal(0, LegendCharge.Held);
                Engine.RunSeconds(2f);
                // The rain falls over the following seconds.
                Assert.True(LegendRainfall.Fallen > before);
            }
            finally { Input.Release(KeyCode.Mouse0); Engine.Run(1); LegendCharge.Spend(); GameStart.Stop(); }
        }

        [Fact]
        public void HuginTellsWhereALegendSleepsOnceAfterStandingInItsLandAndPinsIt()
        {
            Host("Legend2");
            try
            {
                Player me = Player.m_localPlayer;
                // Find returns a list, and the first match is used.
                Legend fang = SupporterLegendaries.Find("ulfrinns_fang")[0];
                LegendHome home = LegendRumours.Home(fang);
                Assert.NotNull(home);
                // The home is the world's own: asked again, the same place.
                Assert.Equal(home.At, LegendRumours.Home(fang).At);
                Assert.Equal(home.Land, WorldGenerator.instance.GetBiome(home.At));

                me.transform.position = home.At;
                // Six seconds in the land is too short; the tell comes by the time 18 seconds have
                // passed.
                Engine.RunSeconds(6f);
                // Not yet settled in the land: nothing said.
                Assert.False(me.HaveSeenTutorial("mp_rumour_ulfrinns_fang"));
                Engine.RunSeconds(12f);
                Tutorial.TutorialText told = Assert.Single(Tutorial.instance.m_shown, t => t.m_name == "mp_rumour_ulfrinns_fang");
                Assert.StartsWith("They say Ulfrinn's Fang sleeps", told.m_text);
                Assert.Equal("A rumour of Ulfrinn's Fang", told.m_topic);
                Assert.True(me.HaveSeenTutorial("mp_rumour_ulfrinns_fang"));
                // The pin is saved with the map and drawn with the boss icon, under the legend's
                // name followed by a question mark.
                Minimap.PinData pin = Assert.Single(Minimap.instance.GetAllPins(), p => p.m_name == "Ulfrinn's Fang?");
                Assert.True(pin.m_save);
                Assert.Equal(Minimap.PinType.Boss, pin.m_type);

                // Told once: standing on says nothing more.
                Engine.RunSeconds(100f);
                Assert.Single(Tutorial.instance.m_shown, t => t.m_name == "mp_rumour_ulfrinns_fang");
            }
            finally { GameStart.Stop(); }
        }

        [Fact]
        public void SkjoldrWolfEyesAreReadFromItsModelAndBrightenWithGrowthTheRimFromThreeQuarters()
        {
            Host("Legend2");
            try
            {
                // The shipped model is a blank placeholder that carries the wolf's eyes in its eye patch and a rim marked in red.
                Assert.DoesNotContain(game.Logs, l => l.Contains("MP_Legend_AnimusSkjoldr found no wolf eyes in its model"));
                MeshFilter model = ObjectDB.instance.GetItemPrefab("MP_Legend_AnimusSkjoldr").transform.Find(AnimusSkjoldr.Model).GetComponent<MeshFilter>();
                // Face finds the same MeshFilter when it starts from the prefab root.
                Assert.Same(model, AnimusSkjoldr.Face(model.transform.parent.gameObject));
                Wield("animus_skjoldr");
                Player me = Player.m_localPlayer;
                Engine.Run(3);
                SkjoldrEyes eyes = Assert.Single(me.GetComponentsInChildren<SkjoldrEyes>());
                Assert.Equal(2, eyes.Glows.Length);
                // The two glows sit mirrored about the model's centre line.
                Assert.Equal(-0.12f, eyes.Glows[0].transform.localPosition.x, 3);
                Assert.Equal(0.12f, eyes.Glows[1].transform.localPosition.x, 3);
                // The rim mesh has 16 triangles of 3 indices each.
                Assert.Equal(16 * 3, eyes.Rim.GetComponent<MeshFilter>().sharedMesh.triangles.Length);

                // Dormant and ungrown: dull eyes, no lamp, no rim.
                float dull = eyes.Glows[0].transform.localScale.x;
                // DullSize scales each eye from the size read off the model.
                Assert.Equal(eyes.Sizes[0] * AnimusSkjoldr.DullSize, dull, 4);
                Assert.Equal(0f, eyes.Lamp.intensity);
                Assert.False(eyes.Rim.enabled);

                // A boss felled by its holder wakes it; each boss after is worth 60 of its 160 kills.
                void Fell()
                {
                    Character boss = Spawn("Greydwarf", me.transform.position + Vector3.forward * 2f);
                    boss.m_boss = true;
                    Strike(boss, 1000f, me);
                    Engine.Run(2);
                }
                Fell();
                Assert.True(Said("Animus Skjoldr has woken!"));
                // After two more bosses the eyes and lamp have brightened, but growth is still
                // short of the point where the rim shows.
                Fell();
                Fell();
                Assert.True(eyes.Glows[0].transform.localScale.x > dull);
                Assert.True(eyes.Lamp.intensity > 0f);
                Assert.False(eyes.Rim.enabled);

                // The fourth boss brings full growth: bright eye size, the BrightLamp intensity,
                // and the rim on.
                Fell();
                Assert.Equal(eyes.Sizes[0] * AnimusSkjoldr.BrightSize, eyes.Glows[0].transform.localScale.x, 4);
                Assert.Equal(AnimusSkjoldr.BrightLamp, eyes.Lamp.intensity, 3);
                Assert.True(eyes.Rim.enabled);
            }
            finally { GameStart.Stop(); }
        }

        [Fact]
        public void CrouchedTheFormKeyWritesTheNameInFireRunesThenRests()
        {
            Host("Legend2");
            try
            {
                Wield("trajans_hrodvitnir");
                // Tapping Left Ctrl crouches, and the form key is held while crouched.
                Input.Tap(KeyCode.LeftControl);
                Engine.Run(2);
                Input.Press(KeyCode.F);
                Engine.RunSeconds(1.5f);
                Input.Release(KeyCode.F);
                Engine.Run(2);
                Assert.True(Said("Your name is written in fire."));
                // HRODVITNIR in runes, ᚺᚱᛟᛞᚹᛁᛏᚾᛁᚱ: 29 strokes, each an iron piece of 8 corners with an ember.
                GameObject name = GameObject.Find("MP_Hrodvitnir_Name");
                // 29 strokes of 8 vertices each make 232 vertices in one iron mesh.
                Assert.Equal(29 * 8, name.transform.Find("MP_Hrodvitnir_Iron").GetComponent<MeshFilter>().sharedMesh.vertexCount);
                // The name object has one child per stroke, for the embers, plus two others, one
                // of them the iron.
                Assert.Equal(2 + 29, name.transform.childCount);

                // Held again at once: the name still smoulders.
                Input.Press(KeyCode.F);
                Engine.RunSeconds(1.5f);
                Input.Release(KeyCode.F);
                Assert.True(Said("Your name still smoulders"));
            }
            finally { Input.Release(KeyCode.F); GameStart.Stop(); }
        }

        [Fact]
        public void TheRisenWolfIsChainedToItsCallerUntilItIsGone()
        {
            Host("Legend2");
            try
            {
                // Waking the legend lets a full bar raise the wolf.
                LegendWaking.StartDormant.Entry.Value = false;
                Wield("trajans_hrodvitnir");
                Player me = Player.m_localPlayer;
                Engine.Run(2);
                Console("midgardplus legend fill");
                // Holding F for one second on a full bar raises the wolf, and the chain is created
                // with it.
                Input.Press(KeyCode.F);
                Engine.RunSeconds(1f);
                Input.Release(KeyCode.F);
                LegendChain chain = Assert.Single(Object.FindObjectsOfType<LegendChain>());
                Character wolf = chain.To;
                Assert.StartsWith("MP_Legend_TrajansHrodvitnir_Wolf", wolf.name);
                Assert.Same(me, chain.From);
                Engine.Run(1);
                // After a frame, the chain's far end follows the wolf's position.
                Assert.Equal(wolf.transform.position, chain.ToAt);
                // The wolf goes after its eight seconds, and the chain with it.
                Engine.RunSeconds(8f);
                Assert.False(TrajansHrodvitnir.Breathing);
                Engine.Run(2);
                // Once the wolf is gone and two frames have run, no chain object is left.
                Assert.Empty(Object.FindObjectsOfType<LegendChain>());
            }
            finally { LegendWaking.StartDormant.Entry.Value = true; GameStart.Stop(); }
        }

        [Fact]
        public void LegendNamingAPlayerOnAnotherMachineSendsItThroughTheServerToTheirFeet()
        {
            int port = Game.FreePort();
            GameStart.Start(GameStart.Role.Host, port, "Giver");
            Engine.Run(3);
            ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
            // Bob runs in his own process with his own root under the game's folder. Only stdout
            // is read, and stdin stays open so he can be told to quit.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false };
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "host.dll"), "--role", "client", "--port", port.ToString(), "--player", "Bob", "--root", Path.Combine(game.Root, "bob") })
                start.ArgumentList.Add(a);
            using Process bob = Process.Start(start);
            bob.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Enqueue(e.Data); };
            bob.BeginOutputReadLine();
            try
            {
                // Bob counts as joined only once his peer has a character, so the give has someone
                // to land at.
                Assert.True(Engine.RunUntil(() => ZNet.instance.GetPeers().Any(p => p.m_playerName == "Bob" && !p.m_characterID.IsNone()), 30), "Bob did not join");
                Assert.Contains("Sent Ulfrinn's Fang to Bob.", Console("midgardplus legend bob"));
                // This result is not checked, because the next assertion repeats the same test and
                // fails with its own message.
                Engine.RunUntil(() => lines.Any(l => l.Contains("MP_Legend_UlfrinnsFang fell where it was won")), 20);
                Assert.Contains(lines, l => l.Contains("MP_Legend_UlfrinnsFang fell where it was won"));
                // The host's inventory holds no legendary, so the give did not fall back to the
                // sender.
                Assert.DoesNotContain(Player.m_localPlayer.GetInventory().GetAllItems(), i => SupporterLegendaries.Of(i) != null);
            }
            finally
            {
                // Bob gets five seconds to quit before being killed, then the host session stops.
                bob.StandardInput.WriteLine("quit");
                if (!bob.WaitForExit(5000)) bob.Kill();
                GameStart.Stop();
            }
        }

        [Fact]
        public void AClientAsksTheServerToGiveAndOnlyAnAdminIsHeard()
        {
            try
            {
                // Stranger2 joins as a client that is not an admin.
                game.JoinServer("Stranger2");
                Assert.Contains("Asked the server to give Nobody a legendary.", Console("midgardplus legend Nobody"));
                // RunUntilServer gives the first matching server line or null, so a refusal line
                // must appear.
                Assert.NotNull(game.RunUntilServer(l => l.Contains("(Stranger2) asked to give Nobody a legendary without being an admin.")));
                // The client session ends before rejoining under another name.
                GameStart.Stop();

                game.JoinServer(Game.ServerAdmin);
                Console("midgardplus legend Nobody");
                // The admin is heard, and the server answers that no legendary has that name.
                Assert.NotNull(game.RunUntilServer(l => l.Contains("ServerAdmin gave: No legendary called Nobody.")));
            }
            finally { GameStart.Stop(); }
        }
    }
}
