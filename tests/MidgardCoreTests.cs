// Tests of 002_MidgardPlus's start and core jobs: its settings file, the server ruling a client's settings,
// player options, the join notices, new settings at vanilla, the enchant key move, the detail log, the patch
// report, the frame ticks, the registries and services, step aside and the Discord feed.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using MidgardPlus;
using MidgardPlus.Content;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public partial class MidgardCoreTests
    {
        /// <summary>
        /// The Game instance shared with every test in the "game" collection. xUnit does not run
        /// tests of one collection in parallel, so the static plugin state they all change is never
        /// touched by two tests at once.
        /// </summary>
        private readonly Game game;
        /// <summary>
        /// xUnit hands in the collection's Game through this constructor.
        /// </summary>
        public MidgardCoreTests(Game game) { this.game = game; }

        /// <summary>A host program in a child process, with a MidgardPlus config file written before it starts.</summary>
        private sealed class Child : IDisposable
        {
            /// <summary>
            /// Lines is filled from stdout and stderr on reader threads while tests scan it, hence
            /// a concurrent queue.
            /// </summary>
            public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
            public readonly string Root;
            private readonly Process process;

            /// <summary>
            /// A null config writes no file, so the host starts with the plugin's own defaults. A
            /// frames value of zero or less passes no --frames, and the child then runs until
            /// Dispose sends "quit"; the enchant-key test instead passes 50 and waits for the child
            /// to exit.
            /// </summary>
            public Child(string role, int port, string config, string player = null, int frames = -1)
            {
                // The "N" format gives 32 hex digits with no dashes, so the directory name is
                // unique and contains no path separators.
                Root = Path.Combine(Path.GetTempPath(), "midgard-tests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Path.Combine(Root, "config"));
                // The file is written before the process starts so that the plugin reads it when
                // it loads.
                if (config != null) File.WriteAllText(Path.Combine(Root, "config", "midgardplus.cfg"), config);
                // Output and input can only be redirected with UseShellExecute off. Stdin is
                // redirected so Dispose can send "quit".
                ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false };
                List<string> args = new List<string> { Path.Combine(AppContext.BaseDirectory, "host.dll"), "--role", role, "--port", port.ToString(), "--root", Root };
                if (player != null) { args.Add("--player"); args.Add(player); }
                if (frames > 0) { args.Add("--frames"); args.Add(frames.ToString()); }
                // ArgumentList passes each value as its own argument, so a temp path containing
                // spaces needs no quoting.
                foreach (string a in args) start.ArgumentList.Add(a);
                process = Process.Start(start);
                // The handlers are attached before the asynchronous reads start, so no early line
                // is lost. A null Data marks the end of the stream and is skipped.
                process.OutputDataReceived += (s, e) => { if (e.Data != null) Lines.Enqueue(e.Data); };
                process.ErrorDataReceived += (s, e) => { if (e.Data != null) Lines.Enqueue(e.Data); };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            /// <summary>
            /// Reads the file as the child last left it, including any values the plugin rewrote.
            /// </summary>
            public string ConfigText => File.ReadAllText(Path.Combine(Root, "config", "midgardplus.cfg"));

            /// <summary>
            /// Checks every 20 ms until some line matches or the time runs out. Enumerating a
            /// ConcurrentQueue works on a snapshot, so a line that arrives during a scan is seen on
            /// the next check. A false result lets the caller's assertion print the gathered lines.
            /// </summary>
            public bool WaitFor(Func<string, bool> match, double seconds)
            {
                DateTime end = DateTime.UtcNow.AddSeconds(seconds);
                while (DateTime.UtcNow < end)
                {
                    if (Lines.Any(match)) return true;
                    System.Threading.Thread.Sleep(20);
                }
                return false;
            }

            public bool WaitForExit(int ms) => process.WaitForExit(ms);

            public void Dispose()
            {
                // Quitting gracefully lets the child save and close; Kill happens only if it is
                // still running after five seconds.
                if (!process.HasExited) { process.StandardInput.WriteLine("quit"); if (!process.WaitForExit(5000)) process.Kill(); }
                // A failed delete is swallowed so that Dispose, which runs at the end of a using
                // block, never throws over the test's own result.
                try { Directory.Delete(Root, true); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Looks up a setting by its section and key in the plugin's config file.
        /// </summary>
        private static ConfigEntryBase Entry(string section, string key) => Plugin.Settings[new ConfigDefinition(section, key)];

        [Fact]
        public void SettingsFileHoldsEachSettingWithItsRangeAndVanilla()
        {
            // The plugin has already written this file on load, so its headers and vanilla
            // defaults can be read straight from disk.
            string file = File.ReadAllText(Plugin.Settings.ConfigFilePath);
            Assert.Contains("[2 - Player]", file);
            Assert.Contains("Underwater diving = false", file);
            Assert.Contains("Diving breath seconds = 30", file);
            Assert.Contains("[9 - Discord]", file);

            ConfigEntry<float> breath = Plugin.DivingBreathSeconds.Entry;
            Assert.IsType<AcceptableValueRange<float>>(breath.Description.AcceptableValues);
            // The range clamps the value: 1000 comes back as 300, the top of the range. Resetting
            // to 30 afterwards keeps later tests at vanilla.
            breath.Value = 1000f;
            Assert.Equal(300f, breath.Value);
            breath.Value = 30f;

            ConfigEntry<string> position = Plugin.WeaponReadoutPosition.Entry;
            // A value outside the allowed choices falls back to "Right of crosshair", which the
            // next assertion shows is also the vanilla value, so nothing needs restoring.
            position.Value = "Nowhere";
            Assert.Equal("Right of crosshair", position.Value);
            // VanillaValue takes a "section/key" path and gives the value as text, such as "false"
            // for a bool.
            Assert.Equal("Right of crosshair", ConfigSync.VanillaValue("4 - Combat/Weapon readout position"));
            Assert.Equal("false", ConfigSync.VanillaValue("2 - Player/Underwater diving"));
            // The webhook stays on this machine: never a synced setting, and secret to the admin panel.
            Assert.False(ConfigSync.IsSynced("9 - Discord/Discord webhook URL"));
            Assert.True(Plugin.IsSecret("9 - Discord", "Discord webhook URL"));
        }

        [Fact]
        public void ServerValuesRuleAJoinedClientItsOptionsFollowAndLeavingRevertsThem()
        {
            // Stops any session this process has open, so that the client joins from a clean
            // start.
            GameStart.Stop();
            int port = Game.FreePort();
            using Child server = new Child("server", port,
                "[2 - Player]\nUnderwater diving = true\n\n[0 - Features]\nServer controls player options = true\n\n[1 - Quality of Life]\nHover stats items = true\n");
            Assert.True(server.WaitFor(l => l.StartsWith("Started as server"), 30), string.Join("\n", server.Lines));

            // Before joining, both settings read their local vanilla false.
            Assert.False(Plugin.UnderwaterDiving.Value);
            Assert.False(Plugin.HoverStatsItems.Value);
            GameStart.Start(GameStart.Role.Client, port, "Follower");
            try
            {
                // The game engine is stepped until the server's value shows through, with a limit
                // of 20. On failure the message lists the plugin's log lines.
                Assert.True(Engine.RunUntil(() => Plugin.UnderwaterDiving.Value, 20), string.Join("\n", game.Logs.Where(l => l.StartsWith("MidgardPlus"))));
                Assert.Contains(game.Logs, l => l.StartsWith("MidgardPlus: Applied ") && l.Contains("settings from the server"));
                // The entry itself stays false: the server's value sits over it without being
                // written into it, which is what lets leaving restore the local value.
                Assert.False(Plugin.UnderwaterDiving.Entry.Value);
                // The player's own option follows the server while it controls player options.
                Assert.True(ConfigSync.OptionsFollowServer);
                Assert.True(Plugin.HoverStatsItems.Value);
                // Value follows the server while LocalValue keeps the player's own choice.
                Assert.False(Plugin.HoverStatsItems.LocalValue);
                // The server's notice: the options it rules.
                Assert.Contains(MessageHud.instance.m_shown, m => m.text.Contains("options follow the server") || m.text.Contains("option follows the server"));
            }
            finally
            {
                // Stopping inside finally means the revert checks below run even when an assertion
                // above has failed.
                GameStart.Stop();
            }
            Assert.False(Plugin.UnderwaterDiving.Value);
            Assert.False(Plugin.HoverStatsItems.Value);
            Assert.Contains(game.Logs, l => l.StartsWith("MidgardPlus: Reverted to local MidgardPlus settings"));
        }

        [Fact]
        public void NewSettingsStartAtVanillaAndOldEnchantKeysMoveOffTransfer()
        {
            // A file from an earlier version: it holds the enchant keys on the old clashing binding and lacks
            // every newer setting, such as "Server controls player options".
            int port = Game.FreePort();
            // Only the two old enchant bindings are given; every other setting is missing from the
            // file.
            string config = "[6 - World]\nEnchant reroll key = LeftControl\nEnchant raise key = LeftControl + LeftShift\n";
            using Child host = new Child("server", port, config, frames: 50);
            Assert.True(host.WaitForExit(60000));
            Assert.Contains(host.Lines, l => l.Contains("The enchant reroll key was still Left Ctrl") && l.Contains("moved to R"));
            Assert.Contains(host.Lines, l => l.Contains("The enchant raise key was still Left Ctrl and Left Shift"));
            string file = File.ReadAllText(Path.Combine(host.Root, "config", "midgardplus.cfg"));
            Assert.Contains("Enchant reroll key = R", file);
            // Only LeftControl is swapped for R; the raise key's LeftShift modifier is kept.
            Assert.Contains("Enchant raise key = R + LeftShift", file);
            // Settings missing from the old file are added at their vanilla values.
            Assert.Contains("Underwater diving = false", file);
        }

        [Fact]
        public void DetailLogWritesOnlyWithDetailedLogOn()
        {
            Plugin.DetailedLog.Entry.Value = false;
            // With the detailed log off, the line must not reach the log at all.
            Plugin.Detail("quiet line");
            Assert.DoesNotContain(game.Logs, l => l.Contains("quiet line"));
            Plugin.DetailedLog.Entry.Value = true;
            try
            {
                Plugin.Detail("loud line");
                // The line is prefixed with the caller's file name and line, which here is this
                // test file.
                Assert.Contains(game.Logs, l => l.StartsWith("MidgardPlus: [MidgardCoreTests.cs:") && l.EndsWith("loud line"));
            }
            finally { Plugin.DetailedLog.Entry.Value = false; }
        }

        [Fact]
        public void EveryPatchHooksAndTheTicksRunWithoutFailing()
        {
            // An empty PatchFailures list means every patch was applied when the plugin started.
            Assert.Empty(Plugin.PatchFailures);
            Assert.DoesNotContain(game.Logs, l => l.StartsWith("MidgardPlus: Could not hook"));
            GameStart.Start(GameStart.Role.Host, Game.FreePort(), "Ticker");
            try
            {
                // One hundred frames as host run every tick, and the "stopped" line would mean one
                // of them threw.
                Engine.Run(100);
                Assert.DoesNotContain(game.Logs, l => l.StartsWith("MidgardPlus: MidgardPlus stopped"));
            }
            finally { GameStart.Stop(); }
        }

        [Fact]
        public void LocalChangeIsReappliedOverFramesWithATimingLine()
        {
            GameStart.Start(GameStart.Role.Host, Game.FreePort(), "Changer");
            Plugin.DetailedLog.Entry.Value = true;
            try
            {
                // Two frames let the session settle, so the toggle counts as a change made during
                // play.
                Engine.Run(2);
                // Flipping the value, whatever it was, guarantees exactly one change.
                Plugin.SquareGroundTools.Entry.Value = !Plugin.SquareGroundTools.Entry.Value;
                // The timing line reports one changed setting once it has been applied again; on
                // failure, every timing line is printed.
                Assert.True(Engine.RunUntil(() => game.Logs.Any(l => l.StartsWith("MidgardPlus: Timing: 1 setting(s) changed")), 5),
                    string.Join("\n", game.Logs.Where(l => l.Contains("Timing"))));
            }
            finally
            {
                Plugin.DetailedLog.Entry.Value = false;
                Plugin.SquareGroundTools.Entry.Value = false;
                GameStart.Stop();
            }
        }

        [Fact]
        public void ContainersAreRegisteredAsTheyWakeAndDroppedOnceDestroyed()
        {
            // Adding the Container runs its Awake at once, which is when it joins the registry.
            GameObject chest = new GameObject("chest", typeof(Container));
            Assert.Contains(chest.GetComponent<Container>(), ContainerRegistry.Live());
            UnityEngine.Object.DestroyImmediate(chest);
            // After the object is destroyed, Unity's == null holds for it, so this checks that no
            // destroyed container is left in the list.
            Assert.DoesNotContain(ContainerRegistry.Live(), c => c == null);
        }

        [Fact]
        public void PerTypeListsGiveEachPrefabItsMultiplier()
        {
            // Both "=" and ":" with an "x" suffix are read. 500 is above the limit, and "Bad"
            // cannot be read at all.
            Plugin.CropGrowTimes.Entry.Value = "Carrot=0.5, Wood:2x, Stone=500, Bad";
            try
            {
                Assert.Equal(0.5f, PerType.For(Plugin.CropGrowTimes, "Crop grow times", "Carrot"));
                Assert.Equal(2f, PerType.For(Plugin.CropGrowTimes, "Crop grow times", "Wood"));
                // 500 is clamped to 100.
                Assert.Equal(100f, PerType.For(Plugin.CropGrowTimes, "Crop grow times", "Stone"));
                // A prefab that is not listed gets 1, so it is unchanged.
                Assert.Equal(1f, PerType.For(Plugin.CropGrowTimes, "Crop grow times", "Turnip"));
                // The unreadable entry is logged and skipped, and it does not spoil the others.
                Assert.Contains(game.Logs, l => l.Contains("couldn't read \"Bad\""));
            }
            finally { Plugin.CropGrowTimes.Entry.Value = ""; }
        }

        [Fact]
        public void ZdoSweepFindsEveryObjectOfAPrefab()
        {
            GameStart.Start(GameStart.Role.Host, Game.FreePort(), "Sweeper");
            try
            {
                // Five portals placed 100 units apart along x, each under its prefab name's stable
                // hash.
                for (int i = 0; i < 5; i++) ZDOMan.instance.CreateNewZDO(new Vector3(i * 100f, 0f, 0f), "portal_wood".GetStableHashCode());
                Engine.Run(1);
                List<ZDO> found = new List<ZDO>();
                int index = 0;
                bool done = false;
                // Each Step handles one slice, adds matches to found, moves index on by reference
                // and returns true once the sweep is over. The 1000-slice cap makes a sweep that
                // never ends fail the test instead of hanging it.
                for (int slice = 0; slice < 1000 && !done; slice++) done = ZdoSweep.Step(ZDOMan.instance, "portal_wood", "portal_wood".GetStableHashCode(), found, ref index);
                Assert.True(done);
                // Distinct makes an object found in two slices count only once, so exactly five
                // must be found.
                Assert.Equal(5, found.Distinct().Count());
            }
            finally { GameStart.Stop(); }
        }

        [Fact]
        public void AFeatureStepsAsideWhileAnotherModDoesTheSameJob()
        {
            // With no other mod loaded, nothing steps aside.
            Assert.Null(StepAside.AsideMod("smart_containers"));
            BepInPlugin meta = new BepInPlugin("other.smartcontainers", "Smart Containers", "1.0.0");
            // Reflection calls the non-public static For to build a PluginInfo from the metadata.
            PluginInfo info = (PluginInfo)typeof(PluginInfo).GetMethod("For", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { typeof(object), meta });
            // Listing it under its GUID makes the fake mod look loaded to Check.
            Chainloader.PluginInfos[meta.GUID] = info;
            try
            {
                StepAside.Check();
                Assert.Equal("Smart Containers", StepAside.AsideMod("smart_containers"));
                // Current records the handover with Kept false, meaning MidgardPlus gave the
                // feature up.
                Assert.Contains(StepAside.Current, h => h.Id == "smart_containers" && !h.Kept);
                // Naming the feature id in NeverStepAsideFor keeps MidgardPlus's own version, even
                // with the other mod present.
                Plugin.NeverStepAsideFor.Value = "smart_containers";
                StepAside.Check();
                Assert.Null(StepAside.AsideMod("smart_containers"));
            }
            finally
            {
                Plugin.NeverStepAsideFor.Value = "";
                Chainloader.PluginInfos.Remove(meta.GUID);
                // Check runs again after the cleanup, so later tests see no feature stepped aside.
                StepAside.Check();
            }
        }

        [Fact]
        public void DiscordFeedPostsWhoIsOnlineToTheWebhook()
        {
            using DiscordWebhook.Receiver receiver = new DiscordWebhook.Receiver(Game.FreePort());
            // Requests to the discord.com host go to the local receiver, while the path stays as
            // configured.
            UnityWebRequest.Redirects["discord.com"] = receiver.BaseAddress;
            Plugin.DiscordWebhookUrl.Value = "https://discord.com/api/webhooks/123/secret-token";
            // One minute makes the online post come within the test's wait.
            Plugin.DiscordOnlineMinutes.Entry.Value = 1;
            Plugin.DiscordServerName.Entry.Value = "Midgard test";
            GameStart.Start(GameStart.Role.Host, Game.FreePort(), "Poster");
            try
            {
                Assert.True(Engine.RunUntil(() => !receiver.Posts.IsEmpty, 60, 0), string.Join("\n", game.Logs.Where(l => l.Contains("Discord"))));
                (string path, string body) = receiver.Posts.First();
                // The receiver sees the webhook's id and token as the request path.
                Assert.Equal("/api/webhooks/123/secret-token", path);
                Assert.Contains("\"username\":\"MidgardPlus\"", body);
                // The body names the server and gives the number of players online, then their
                // names.
                Assert.Contains("On Midgard test right now (1): Poster.", body);
                // The token may travel in the request, but it must never be logged.
                Assert.DoesNotContain(game.Logs, l => l.Contains("secret-token"));
            }
            finally
            {
                GameStart.Stop();
                Plugin.DiscordWebhookUrl.Value = "";
                Plugin.DiscordOnlineMinutes.Entry.Value = 0;
                UnityWebRequest.Redirects.Remove("discord.com");
            }
        }

        [Fact]
        public void BetterChatStylesShoutsAndStampsTheTime()
        {
            // Chat needs a RectTransform on its object.
            GameObject go = new GameObject("chat", typeof(RectTransform));
            Chat chat = go.AddComponent<Chat>();
            try
            {
                ChatWindow.Enabled.Entry.Value = true;
                chat.AddString(default(Splatform.PlatformUserID), "Hello all", Talker.Type.Shout, false);
                string line = chat.m_chatBuffer.Last();
                // A shout is drawn bold in its colour, and the line starts with a grey
                // hours:minutes stamp.
                Assert.Contains("<color=#FFD24A><b>Hello all</b></color>", line);
                Assert.Matches(@"^<color=#8C8C8C>\d\d:\d\d</color> ", line);
                ChatWindow.Enabled.Entry.Value = false;
                chat.AddString(default(Splatform.PlatformUserID), "Plain", Talker.Type.Shout, false);
                // With the chat window off, the plain "[shout] " prefix is used instead.
                Assert.Equal("[shout] Plain", chat.m_chatBuffer.Last());
            }
            finally
            {
                ChatWindow.Enabled.Entry.Value = false;
                UnityEngine.Object.DestroyImmediate(go);
            }
        }

        [Fact]
        public void ThemedTitleScreenDressesTheMainMenu()
        {
            GameObject canvasGo = new GameObject("GuiRoot", typeof(RectTransform), typeof(Canvas));
            GameObject menuGo = new GameObject("Menu", typeof(RectTransform));
            menuGo.transform.SetParent(canvasGo.transform, false);
            // The menu is kept inactive while FejdStartup is added, so its Awake only runs on
            // activation, after m_mainMenu has been set.
            menuGo.SetActive(false);
            FejdStartup menu = menuGo.AddComponent<FejdStartup>();
            menu.m_mainMenu = new GameObject("MainMenu", typeof(RectTransform));
            menu.m_mainMenu.transform.SetParent(menuGo.transform, false);
            Plugin.ThemedTitleScreen.Entry.Value = true;
            try
            {
                menuGo.SetActive(true);
                Engine.Run(3);
                // The title screen is placed under the canvas root, not under the menu.
                Assert.NotNull(canvasGo.transform.Find("MidgardPlus_TitleScreen"));
            }
            finally
            {
                Plugin.ThemedTitleScreen.Entry.Value = false;
                UnityEngine.Object.DestroyImmediate(canvasGo);
            }
        }

        [Fact]
        public void CustomContentIsRegisteredOnceTheGamesPrefabsExist()
        {
            GameStart.Start(GameStart.Role.Host, Game.FreePort(), "Builder");
            try
            {
                // Three frames let the game's prefabs exist, and the custom content is registered
                // after that.
                Engine.Run(3);
                Assert.Contains(game.Logs, l => l.StartsWith("MidgardPlus: Custom content registered in "));
            }
            finally { GameStart.Stop(); }
        }

        [Fact]
        public void DodgeKeyDodgesAlongTheLookDirectionWhenStandingStill()
        {
            GameStart.Start(GameStart.Role.Host, Game.FreePort(), "Dodger");
            Player player = Player.m_localPlayer;
            Plugin.DodgeKey.Value = new KeyboardShortcut(KeyCode.V);
            try
            {
                Engine.Run(2);
                // A tap with no movement key held is the standing-still case.
                Input.Tap(KeyCode.V);
                Engine.Run(1);
                // m_lookDir is private, so it is read through reflection. Dropping its height and
                // normalising gives the flat direction the dodge should take.
                Vector3 look = (Vector3)typeof(Character).GetField("m_lookDir", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(player);
                look.y = 0f;
                Assert.Equal(look.normalized, player.GetQueuedDodgeDir());
            }
            finally
            {
                // KeyCode.None leaves the dodge key unbound for later tests.
                Plugin.DodgeKey.Value = new KeyboardShortcut(KeyCode.None);
                GameStart.Stop();
            }
        }

        [Fact]
        public void LauncherCountsTheSettingsAndOptions()
        {
            // The settings count must be above 100 and the options count at least 8; no setting
            // may be unrecognised, and the override count must match its list.
            Assert.True(ConfigSync.Count > 100);
            Assert.True(ConfigSync.OptionCount >= 8);
            Assert.Equal(0, ConfigSync.UnrecognisedCount);
            Assert.Equal(ConfigSync.OverriddenCount, ConfigSync.OverriddenSettings.Length);
        }

        /// <summary>
        /// The object stays inactive while its components are added, so their Awake runs together
        /// once it is placed. The chest has 5 by 2 slots. A builder of 0 leaves the creator unset.
        /// </summary>
        private static Container PlacedChest(Vector3 at, long builder)
        {
            GameObject go = new GameObject("piece_chest_wood");
            go.SetActive(false);
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            Piece piece = go.AddComponent<Piece>();
            Container chest = go.AddComponent<Container>();
            chest.m_width = 5;
            chest.m_height = 2;
            go.SetActive(true);
            if (builder != 0) piece.SetCreator(builder);
            return chest;
        }

        [Fact]
        public void NearbyChestsCountAndGiveWhatTheyHoldNearestFirst()
        {
            GameStart.Start(GameStart.Role.Host, Game.FreePort(), "Crafter");
            Player me = Player.m_localPlayer;
            try
            {
                Engine.Run(1);
                Container far = PlacedChest(me.transform.position + new Vector3(6f, 0f, 0f), me.GetPlayerID());
                Container near = PlacedChest(me.transform.position + new Vector3(2f, 0f, 0f), me.GetPlayerID());
                // This chest is the nearest, but it was not built by the player.
                Container wild = PlacedChest(me.transform.position + new Vector3(1f, 0f, 0f), 0L);
                Engine.Run(1);
                GameObject wood = ObjectDB.instance.GetItemPrefab("Wood");
                far.GetInventory().AddItem(wood, 10);
                near.GetInventory().AddItem(wood, 5);
                wild.GetInventory().AddItem(wood, 50);
                string shared = wood.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;

                // Only the player's own chests are returned, nearest first, so the unowned chest
                // is left out.
                List<Container> found = Nearby.Containers(me.transform.position, 10f);
                Assert.Equal(new[] { near, far }, found.ToArray());
                // 5 + 10 = 15 wood; the 50 in the unowned chest are not counted.
                Assert.Equal(15, Nearby.Count(me.transform.position, 10f, shared));
                // Taking 7 empties the nearer chest's 5, then takes 2 from the far chest, leaving
                // 8 there.
                Assert.Equal(7, Nearby.Take(me.transform.position, 10f, shared, 7));
                Assert.Equal(0, near.GetInventory().CountItems(shared));
                Assert.Equal(8, far.GetInventory().CountItems(shared));
                Assert.Equal(50, wild.GetInventory().CountItems(shared));
            }
            finally { GameStart.Stop(); }
        }

        [Fact]
        public void UnderWaterTheBreathRunsOutThenTheDiverDrowns()
        {
            GameStart.Start(GameStart.Role.Host, Game.FreePort(), "Diver");
            Player player = Player.m_localPlayer;
            // Deep in the sea (its surface at -10).
            player.transform.position = new Vector3(0f, -20f, 0f);
            GameObject hud = new GameObject("hud");
            hud.AddComponent<Hud>();
            Plugin.UnderwaterDiving.Entry.Value = true;
            Plugin.DivingBreathSeconds.Entry.Value = 5f;
            try
            {
                Assert.True(player.IsSwimming());
                float full = player.GetHealth();
                // Four seconds is within the 5-second breath, so there is no damage yet.
                Engine.RunSeconds(4f);
                Assert.Equal(full, player.GetHealth());
                Engine.RunSeconds(3f);
                Assert.True(player.GetHealth() < full);
                // The loss is a whole number of steps of ceil(max health / 20). For example, with
                // 25 max health a step is ceil(1.25) = 2, so a loss of 2 or 4 passes.
                Assert.Equal(0f, (full - player.GetHealth()) % Mathf.Ceil(player.GetMaxHealth() / 20f), 3);
            }
            finally
            {
                Plugin.UnderwaterDiving.Entry.Value = false;
                // Diving is turned off and the breath returned to its vanilla 30 before the HUD
                // and session are removed.
                Plugin.DivingBreathSeconds.Entry.Value = 30f;
                UnityEngine.Object.DestroyImmediate(hud);
                GameStart.Stop();
            }
        }
    }
}
