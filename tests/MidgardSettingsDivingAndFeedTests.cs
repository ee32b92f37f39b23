// More tests of 002_MidgardPlus's start and core jobs: the boss balance move, new settings at vanilla in an old
// file, the "server sets N settings differently" notice on a client's spawn, and diving under water through the
// swim step, the camera and the fog, and the Discord feed's rate limits and wrong links.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using MidgardPlus;
using MidgardPlus.Content;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Tests
{
    public partial class MidgardCoreTests
    {
        [Fact]
        public void BossSettingsStillAtTheirEarlierDefaultMoveToTheNewOne()
        {
            // An earlier version's file: two boss settings still at the old defaults, one changed by its owner.
            using Child server = new Child("server", Game.FreePort(), "[0 - Features]\nMosskin health = 1800\nRed One wolf health = 600\nVordr damage = 95\n", frames: 20);
            Assert.True(server.WaitForExit(60000));
            string file = server.ConfigText;
            Assert.Contains("Mosskin health = 5000", file);
            Assert.Contains("Red One wolf health = 900", file);
            Assert.Contains("Vordr damage = 95", file);
            Assert.Contains(server.Lines, l => l.Contains("Mosskin health was still at its earlier 1800, so it is now 5000."));
            Assert.DoesNotContain(server.Lines, l => l.Contains("Vordr damage was still"));
            // A fresh file holds the new defaults and moves nothing.
            Assert.Equal(5000f, Mosskin.Health.Entry.Value);
            Assert.DoesNotContain(game.Logs, l => l.Contains("was still at its earlier"));
        }

        [Fact]
        public void SettingsAnOldFileLacksStartAtVanillaWhileItsOwnValuesStay()
        {
            // A fresh install takes the defaults: the cinematic intro is on.
            Assert.True(BossDirector.Intro.Entry.Value);
            using Child server = new Child("server", Game.FreePort(), "[0 - Features]\nCinematic boss fights = true\n\n[6 - World]\nVillage near the start = false\n", frames: 20);
            Assert.True(server.WaitForExit(60000));
            string file = server.ConfigText;
            // Missing from the old file: at the game's own way (off), not at the default (on).
            Assert.Contains("Cinematic boss intro = false", file);
            Assert.Contains("Cinematic boss music = false", file);
            // Held by the old file: kept as written.
            Assert.Contains("Cinematic boss fights = true", file);
            Assert.Contains("Village near the start = false", file);
            string line = server.Lines.Single(l => l.Contains("New settings start at the game's own way: "));
            Assert.Contains("Cinematic boss intro", line);
            Assert.DoesNotContain("Cinematic boss fights", line);
            // A missing setting whose default is already its vanilla is not listed.
            Assert.DoesNotContain("Underwater diving", line);
        }

        [Fact]
        public void AJoiningPlayerIsToldOnSpawnHowManySettingsTheServerSetsDifferently()
        {
            GameStart.Stop();
            int port = Game.FreePort();
            using Child server = new Child("server", port, "[2 - Player]\nUnderwater diving = true\nDiving breath seconds = 60\n");
            Assert.True(server.WaitFor(l => l.StartsWith("Started as server"), 30), string.Join("\n", server.Lines));
            GameStart.Start(GameStart.Role.Client, port, "Newcomer");
            try
            {
                Func<(MessageHud.MessageType type, string text)[]> told = () =>
                    MessageHud.instance.m_shown.Where(m => m.text.StartsWith("The server sets ")).ToArray();
                Assert.True(Engine.RunUntil(() => told().Length > 0, 20), string.Join("\n", game.Logs.Where(l => l.StartsWith("MidgardPlus"))));
                // Told on spawn, once the server's values were in: they rule the session by then.
                Assert.True(Plugin.UnderwaterDiving.Value);
                Assert.Equal(60f, Plugin.DivingBreathSeconds.Value);
                int n = ConfigSync.OverriddenCount;
                Assert.True(n >= 2);
                Assert.Contains(ConfigSync.OverriddenSettings, s => s.Contains("Underwater diving"));
                Assert.Contains(ConfigSync.OverriddenSettings, s => s.Contains("Diving breath seconds"));
                Assert.Equal((MessageHud.MessageType.TopLeft, "The server sets " + n + " MidgardPlus settings differently from yours; the server's are in force while you play here."), told().Single());
                // Once a session.
                Engine.Run(30);
                Assert.Single(told());
            }
            finally { GameStart.Stop(); }
            Assert.Equal(0, ConfigSync.OverriddenCount);
        }

        private static readonly FieldInfo WaterLevel = typeof(Character).GetField("m_waterLevel", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        [Fact]
        public void HoldingTheDiveKeySinksTheSwimmerTheCameraFollowsUnderAndTheWaterFogsIt()
        {
            GameStart.Start(GameStart.Role.Host, Game.FreePort(), "Diver");
            Player player = Player.m_localPlayer;
            // A swimmer in the sea: the surface at 0 (the world's water), floating at its swim depth; its eye in its head.
            WaterLevel.SetValue(player, 0f);
            ZoneSystem.instance.m_waterLevel = 0f;
            player.m_swimDepth = 1.6f;
            player.m_swimSpeed = 2f;
            player.transform.position = new Vector3(0f, -1.6f, 0f);
            player.m_eye = new GameObject("EyePos").transform;
            player.m_eye.SetParent(player.transform, false);
            player.m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
            Plugin.DiveKey.Value = new KeyboardShortcut(KeyCode.Z);
            Transform camera = GameCamera.instance.transform;
            try
            {
                // Diving off: the key does nothing, and the camera stays above the water.
                Input.Press(KeyCode.Z);
                Engine.RunSeconds(1f);
                Assert.Equal(-1.6f, player.transform.position.y, 3);
                Input.Release(KeyCode.Z);
                Engine.Run(2);

                Plugin.UnderwaterDiving.Entry.Value = true;
                Engine.RunSeconds(0.5f);
                // Afloat at its depth, no key: nothing steers.
                Assert.Equal(-1.6f, player.transform.position.y, 3);
                Assert.True(camera.position.y >= 0.3f - 0.001f);

                Input.Press(KeyCode.Z);
                Engine.RunSeconds(1.5f);
                float dived = player.transform.position.y;
                Assert.True(dived < -3.5f, "y " + dived);
                // The camera went under with the diver, and the water fogs and tints the view.
                Assert.True(camera.position.y < 0f, "camera y " + camera.position.y);
                Assert.True(Diving.CameraUnder);
                Assert.Equal(new Color(0.12f, 0.38f, 0.42f, 1f), RenderSettings.fogColor);
                Assert.True(RenderSettings.fogDensity >= 0.08f);
                Assert.True(GameObject.Find("MidgardPlusUnderwater").activeSelf);
                Input.Release(KeyCode.Z);

                // Swimming forward below the depth: the diver keeps level along its look and moves on.
                Input.Press(KeyCode.W);
                Engine.RunSeconds(1f);
                Input.Release(KeyCode.W);
                Assert.True(player.transform.position.z > 1.5f, "z " + player.transform.position.z);
                float level = player.transform.position.y;
                Assert.True(Mathf.Abs(level - dived) < 0.5f, "from " + dived + " to " + level);

                // Let go: the water carries the diver slowly back up, the camera back above the water, the fog back to the weather's.
                Engine.RunSeconds(2f);
                Assert.True(player.transform.position.y > level + 0.8f, "from " + level + " to " + player.transform.position.y);
                Engine.RunSeconds(6f);
                Assert.True(camera.position.y >= 0.3f - 0.001f);
                Assert.False(Diving.CameraUnder);
                Assert.NotEqual(new Color(0.12f, 0.38f, 0.42f, 1f), RenderSettings.fogColor);
            }
            finally
            {
                Input.Release(KeyCode.Z);
                Input.Release(KeyCode.W);
                Plugin.UnderwaterDiving.Entry.Value = false;
                Plugin.DiveKey.Value = new KeyboardShortcut(KeyCode.None);
                GameStart.Stop();
            }
        }

        [Fact]
        public void APieceTheServerSwitchesOnOrOffIsRelearnedIntoTheBuildMenuAlsoAfterLeavingAServer()
        {
            // Leaving a server reverts its settings: the rebuild that starts then goes with the leaving player.
            game.JoinServer("Leaver");
            Assert.True(Engine.RunUntil(() => ConfigSync.RemoteSession, 20));
            GameStart.Stop();
            GameStart.Start(GameStart.Role.Host, Game.FreePort(), "Learner");
            Player me = Player.m_localPlayer;
            try
            {
                Engine.Run(3);
                me.m_waterLevel = -100f;
                foreach ((string name, int amount, int column) in new[] { ("Hammer", 1, 0), ("Iron", 2, 1), ("Wood", 10, 2) })
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                    ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                    item.m_dropPrefab = prefab;
                    item.m_stack = amount;
                    Assert.True(me.GetInventory().AddItem(item, new Vector2i(column, 0)));
                    if (name == "Hammer") Assert.True(me.EquipItem(item));
                }
                PieceTable table = me.GetBuildTool();
                Features.ReinforcedChest.Entry.Value = true;
                Assert.True(Engine.RunUntil(() => table.m_availablePieces.Any(p => p.name == "MP_ChestReinforced"), 5));
                Assert.Contains(table.m_availablePieces, p => p.name == "piece_chest_wood");

                Features.ReinforcedChest.Entry.Value = false;
                Assert.True(Engine.RunUntil(() => table.m_availablePieces.All(p => p.name != "MP_ChestReinforced"), 5));
                Assert.Contains(table.m_availablePieces, p => p.name == "piece_chest_wood");
            }
            finally
            {
                Features.ReinforcedChest.Entry.Value = false;
                GameStart.Stop();
            }
        }

        [Fact]
        public void DiscordFeedWaitsOutRateLimitsAndStaysOffForALinkThatIsNotDiscords()
        {
            using DiscordWebhook.Receiver receiver = new DiscordWebhook.Receiver(Game.FreePort());
            UnityWebRequest.Redirects["discord.com"] = receiver.BaseAddress;
            UnityWebRequest.Redirects["example.com"] = receiver.BaseAddress;
            Plugin.DiscordOnlineMinutes.Entry.Value = 1;
            Plugin.DiscordServerName.Entry.Value = "Midgard waits";
            GameStart.Start(GameStart.Role.Host, Game.FreePort(), "Patient");
            try
            {
                // Not a Discord webhook link: a warning, and the feed stays off.
                Plugin.DiscordWebhookUrl.Value = "https://example.com/api/webhooks/1/not-discord";
                Assert.True(Engine.RunUntil(() => game.Logs.Any(l => l.Contains("Discord webhook URL isn't a Discord webhook link")), 20, 0));
                Assert.False(DiscordFeed.Active);
                Engine.RunSeconds(70f);
                Assert.True(receiver.Posts.IsEmpty);

                // Discord rate limits the first two tries: the post waits out each retry and arrives once.
                int waitsBefore = game.Logs.Count(l => l.Contains("Discord asked to wait"));
                receiver.TooManyRequests(2);
                Plugin.DiscordWebhookUrl.Value = "https://discord.com/api/webhooks/9/rate-token";
                Assert.True(Engine.RunUntil(() => !receiver.Posts.IsEmpty, 60, 0), string.Join("\n", game.Logs.Where(l => l.Contains("Discord"))));
                Assert.Contains("On Midgard waits right now (1): Patient.", Assert.Single(receiver.Posts).body);
                Assert.Equal(2, game.Logs.Count(l => l.Contains("Discord asked to wait")) - waitsBefore);
                Assert.DoesNotContain(game.Logs, l => l.Contains("dropped a post") || l.Contains("rate-token"));
            }
            finally
            {
                GameStart.Stop();
                Plugin.DiscordWebhookUrl.Value = "";
                Plugin.DiscordOnlineMinutes.Entry.Value = 0;
                Plugin.DiscordServerName.Entry.Value = "";
                UnityWebRequest.Redirects.Remove("discord.com");
                UnityWebRequest.Redirects.Remove("example.com");
            }
        }
    }
}
