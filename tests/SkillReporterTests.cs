/*
 * Tests the reporter plugin by playing inside a hosted game and reading what the server logged. It
 * covers timed skill snapshots, adventure and combat batches that stop once acknowledged, photo
 * capture and upload, the settings panel, and the pure CombatRules helpers. Most tests join
 * through the shared Game fixture, act on the local player, then search ServerLines for a message
 * tag plus player name and parse the JSON after it. Config entries come from Bind on the plugin's
 * own ConfigFile, which returns the existing entry. Each test that changes an entry sets it back
 * and stops the game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using PRILETIA.Valheim.Combat;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class SkillReporterTests
    {
        private readonly Game game;
        public SkillReporterTests(Game game) { this.game = game; }

        /// <summary>
        /// Gets the plugin's live ConfigFile through the chainloader, so tests change the same
        /// entries the plugin reads.
        /// </summary>
        private static ConfigFile Config => Chainloader.PluginInfos["dk.priletia.valheim.skillreporter"].Instance.Config;
        /// <summary>
        /// Takes the text after the first ": " that follows " from ". For "Tag from Skald: {...}"
        /// that is the JSON object. Anchoring on " from " means an earlier ": " in the log prefix
        /// is never used.
        /// </summary>
        private static JObject Payload(string line) => JObject.Parse(line.Substring(line.IndexOf(": ", line.IndexOf(" from ", StringComparison.Ordinal), StringComparison.Ordinal) + 2));
        /// <summary>
        /// Counts every server line containing the tag, so a resent report shows up as a higher
        /// count.
        /// </summary>
        private int Count(string prefix) => game.ServerLines.Count(l => l.Contains(prefix));

        [Fact]
        public void SkillSnapshotGoesTenSecondsAfterJoiningThenEveryMinute()
        {
            game.JoinServer("Skald");
            // Setting the level directly gives the snapshot a known value, 12, to find.
            Player.m_localPlayer.GetSkills().GetSkill(Skills.SkillType.Swords).m_level = 12f;
            string line = game.RunUntilServer(l => l.Contains("PRILETIA_SkillSnapshot_v1 from Skald"));
            Assert.NotNull(line);
            // The first snapshot must arrive between 10 and 11 seconds after joining.
            Assert.InRange(Time.time - game.JoinedAt, 10f, 11f);
            JToken sword = Payload(line)["skills"].Single(s => (int)s["type"] == (int)Skills.SkillType.Swords);
            Assert.Equal(12f, (float)sword["level"]);

            // No further snapshot may arrive within 59 seconds, but one must come after that,
            // which pins the period near a minute.
            int before = Count("PRILETIA_SkillSnapshot_v1 from Skald");
            Engine.RunSeconds(59f);
            Assert.Equal(before, Count("PRILETIA_SkillSnapshot_v1 from Skald"));
            Assert.NotNull(game.RunUntilServer(l => Count("PRILETIA_SkillSnapshot_v1 from Skald") > before));
            GameStart.Stop();
        }

        [Fact]
        public void AdventureReportIsResentUntilAckedAndStopsWhenDisabled()
        {
            game.JoinServer("Wanderer");
            Player player = Player.m_localPlayer;
            // From a fixed start, 600 frames of 0.05 m steps move the player 30 m along x. The
            // reported distance is accepted from 20 to 31 m.
            player.transform.position = new Vector3(10f, 31f, 10f);
            global::Game.instance.GetPlayerProfile().IncrementStatItemCraft("$item_sword_bronze", 1f, false);
            for (int i = 0; i < 600; i++) { player.transform.position += new Vector3(0.05f, 0f, 0f); Engine.Frame(); }
            // A 1000-damage fall hit kills the player; the report must count it once under the
            // Fall key.
            player.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 1000f }, m_hitType = HitData.HitType.Fall });

            string line = game.RunUntilServer(l => l.Contains("PRILETIA_AdventureReport_v1 from Wanderer"));
            Assert.NotNull(line);
            JObject report = Payload(line);
            Assert.Contains("Meadows", report["biomes"].Select(b => (string)b));
            Assert.Equal(1, (int)report["crafted"]["$item_sword_bronze"]);
            Assert.Equal(1, (int)report["deaths"]["Fall"]);
            Assert.InRange((int)report["distanceM"], 20, 31);

            // Acknowledged: the batch is not sent again.
            Engine.RunUntil(() => false, 1.5);
            Engine.RunSeconds(35f);
            Assert.Equal(1, Count("PRILETIA_AdventureReport_v1 from Wanderer"));

            // With reporting off, a new craft and 70 seconds must produce no second report. The
            // server must also have logged the hello message carrying "disabled".
            ConfigEntry<bool> enabled = Config.Bind("AdventureReporting", "Enabled", true, "");
            enabled.Value = false;
            try
            {
                global::Game.instance.GetPlayerProfile().IncrementStatItemCraft("$item_wood", 5f, false);
                Engine.RunSeconds(70f);
                Engine.RunUntil(() => false, 1.5);
                Assert.Equal(1, Count("PRILETIA_AdventureReport_v1 from Wanderer"));
                Assert.Contains(game.ServerLines, l => l.Contains("PRILETIA_CombatHello_v1 from Wanderer: disabled"));
            }
            finally { enabled.Value = true; GameStart.Stop(); }
        }

        [Fact]
        public void CombatReportCarriesHitsAndDeathOfOwnedMonsters()
        {
            game.JoinServer("Fighter");
            GameObject go = new GameObject("Greydwarf");
            go.AddComponent<ZNetView>();
            // The monster is built from bare components with 50 health, so the test controls every
            // hit it takes.
            Character monster = go.AddComponent<Character>();
            monster.m_health = 50f;
            monster.SetHealth(50f);
            // Each hit names the local player as attacker, so the report must carry that player's
            // ZDO id as ActorId.
            HitData Hit(float damage) { HitData h = new HitData { m_damage = new HitData.DamageTypes { m_slash = damage } }; h.SetAttacker(Player.m_localPlayer); return h; }
            // The first hit leaves 30 of 50 health. The 40-point hit then kills the monster,
            // giving three observations: hits of 20 and 30, then one death.
            monster.Damage(Hit(20f));
            monster.Damage(Hit(40f));

            string line = game.RunUntilServer(l => l.Contains("PRILETIA_CombatReport_v1 from Fighter"));
            Assert.NotNull(line);
            JArray observations = (JArray)Payload(line)["observations"];
            JToken[] hits = observations.Where(o => (string)o["Kind"] == "hit").ToArray();
            Assert.Single(observations, o => (string)o["Kind"] == "death");
            // The second hit is counted only down to zero health: 30 of its 40.
            Assert.Equal(new[] { 20.0, 30.0 }, hits.Select(o => (double)o["Damage"]));
            Assert.All(hits, o => Assert.Equal(Player.m_localPlayer.GetZDOID().ID, (uint)o["ActorId"]));
            Assert.Equal(3, observations.Count);
            Assert.Contains(game.ServerLines, l => l.Contains("PRILETIA_CombatHello_v1 from Fighter: enabled"));

            // Acknowledged: the batch is not resent.
            Engine.RunUntil(() => false, 1.5);
            Engine.RunSeconds(5f);
            Engine.RunUntil(() => false, 1);
            Assert.Equal(1, Count("PRILETIA_CombatReport_v1 from Fighter"));
            GameStart.Stop();
        }

        [Fact]
        public void SagaPhotoTicketCaptureAndUpload()
        {
            ConfigEntry<bool> enabled = Config.Bind("SagaPhotos", "Enabled", false, "");
            ConfigEntry<string> url = Config.Bind("SagaPhotos", "UploadUrl", "", "");
            enabled.Value = true;
            // Uploads go to the fixture's local listener on its UploadPort.
            url.Value = "http://127.0.0.1:" + game.UploadPort + "/api/saga-photo.php";
            try
            {
                game.JoinServer("Photographer");
                List<(MessageHud.MessageType, string)> shown = MessageHud.instance.m_shown;
                // F10 is the default photo key. The wait lasts up to 20 seconds, and on failure
                // the message lists every shown message.
                Input.Tap(KeyCode.F10);
                Assert.True(Engine.RunUntil(() => shown.Any(m => m.Item2 == "Billede sendt til sagaen!"), 20), string.Join("; ", shown));
                Assert.Contains(shown, m => m.Item2 == "Billedet er taget. Sender til sagaen...");
                Assert.True(game.WaitForServer(l => l.Contains("SagaPhoto accepted"), 5));

                // A second press right away must be refused with the cooldown message.
                Input.Tap(KeyCode.F10);
                Assert.True(Engine.RunUntil(() => shown.Any(m => m.Item2 == "Vent 2 minutter mellem billeder til sagaen."), 5));
            }
            finally { enabled.Value = false; GameStart.Stop(); }
        }

        [Fact]
        public void SettingsPanelTogglesRebindsAndSaves()
        {
            // Hosting alone reaches the menu, where the panel's button must sit directly after the
            // game's settings button.
            GameStart.Start(GameStart.Role.Host, Game.FreePort(), "Host");
            Engine.Run(2);
            Transform entries = Menu.instance.menuEntriesParent;
            Transform button = entries.Find("PRILETIA_SagaPhotoSettings");
            Assert.NotNull(button);
            Assert.Equal(Menu.instance.m_settingsButton.transform.GetSiblingIndex() + 1, button.GetSiblingIndex());

            // F7 opens the panel and blocks game input. The first two buttons are the enable
            // toggle and the key rebind, in that order.
            Input.Tap(KeyCode.F7);
            Engine.Run(1);
            GameObject panel = GUIManager.CustomGUIFront.transform.Find("PRILETIA_SagaPhotoPanel").gameObject;
            Assert.True(panel.activeSelf);
            // F7 is this menu's alone: MidgardPlus's panel has a key of its own.
            Assert.Null(GUIManager.CustomGUIFront.transform.Find("MidgardPlusAdmin"));
            Assert.True(GUIManager.IsInputBlocked);
            Button[] buttons = panel.GetComponentsInChildren<Button>(true);
            Text status = panel.GetComponentsInChildren<Text>(true).Single(t => t.text.StartsWith("Valgene gemmes"));

            ConfigEntry<bool> enabled = Config.Bind("SagaPhotos", "Enabled", false, "");
            bool was = enabled.Value;
            // Toggling saves at once: the file on disk must show the new value in lower case.
            buttons[0].onClick.Invoke();
            Assert.Equal(!was, enabled.Value);
            Assert.Contains("Enabled = " + (!was).ToString().ToLowerInvariant(), System.IO.File.ReadAllText(Config.ConfigFilePath));

            ConfigEntry<BepInEx.Configuration.KeyboardShortcut> key = Config.Bind("SagaPhotos", "ScreenshotKey", new BepInEx.Configuration.KeyboardShortcut(KeyCode.F10), "");
            // During a rebind, F7 is refused and a lone modifier tap leaves F10 bound. Holding
            // Control while tapping F9 then stores "F9 + LeftControl" and reports the save.
            buttons[1].onClick.Invoke();
            Input.Tap(KeyCode.F7);
            Engine.Run(1);
            Assert.StartsWith("F7 er reserveret", status.text);
            Input.Tap(KeyCode.LeftShift);
            Engine.Run(1);
            Assert.Equal(KeyCode.F10, key.Value.MainKey);
            Input.Press(KeyCode.LeftControl);
            Input.Tap(KeyCode.F9);
            Engine.Run(1);
            Input.Release(KeyCode.LeftControl);
            Engine.Run(1);
            Assert.Equal("F9 + LeftControl", key.Value.ToString());
            Assert.Equal("Gemt. Dine valg er opdateret.", status.text);

            // Escape cancels a second rebind, but the panel stays open.
            buttons[1].onClick.Invoke();
            Input.Tap(KeyCode.Escape);
            Engine.Run(1);
            Assert.Equal("Tastevalg annulleret.", status.text);
            Assert.True(panel.activeSelf);

            // Pressing F7 again closes the panel and releases input. The entries are then put back
            // to their defaults.
            Input.Tap(KeyCode.F7);
            Engine.Run(1);
            Assert.False(panel.activeSelf);
            Assert.False(GUIManager.IsInputBlocked);
            enabled.Value = was;
            key.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.F10);
            GameStart.Stop();
        }

        [Fact]
        public void CombatRulesWindowsStagesAndEligibility()
        {
            // Only offsets from this moment matter. With the third argument true, a hit 61 seconds
            // before the death still counts; without it, it does not. One second after the death
            // counts, two seconds never do, and 301 seconds before is always outside.
            DateTime death = new DateTime(2026, 1, 1, 12, 0, 0);
            Assert.True(CombatRules.Recent(death.AddSeconds(-61), death, true));
            Assert.False(CombatRules.Recent(death.AddSeconds(-61), death, false));
            Assert.True(CombatRules.Recent(death.AddSeconds(1), death, false));
            Assert.False(CombatRules.Recent(death.AddSeconds(2), death, true));
            Assert.False(CombatRules.Recent(death.AddSeconds(-301), death, true));

            // A stage suffix such as _p3 is stripped to the boss name. _p2 is an intermediate
            // stage, and _p3 is among the default finals.
            Assert.Equal("FrozenKing", CombatRules.Canonical("FrozenKing_p3"));
            Assert.True(CombatRules.Intermediate("FrozenKing_p2"));
            Assert.False(CombatRules.Intermediate("FrozenKing_p3"));
            Assert.Contains("FrozenKing_p3", CombatRules.DefaultBossFinals.Split(','));

            // Eligibility needs the first flag set, the third clear, and a count from 1 to 32. It
            // fails when the last list names something missing from the fifth, such as "c".
            string[] both = { "a", "b" };
            Assert.True(CombatRules.Eligible(true, true, false, 32, both, new[] { "a" }));
            Assert.False(CombatRules.Eligible(true, true, false, 33, both, new[] { "a" }));
            Assert.False(CombatRules.Eligible(true, true, false, 0, both, new[] { "a" }));
            Assert.False(CombatRules.Eligible(true, true, true, 1, both, new[] { "a" }));
            Assert.False(CombatRules.Eligible(false, true, false, 1, both, new[] { "a" }));
            Assert.False(CombatRules.Eligible(true, true, false, 1, new[] { "a" }, new[] { "a", "c" }));
        }
    }
}
