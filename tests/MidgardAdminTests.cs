/*
 * Drives the MidgardPlus admin panel end to end, in a game it hosts itself or joins through the
 * shared Game fixture. Each fact opens the panel with simulated key taps and presses buttons found
 * by their visible labels. It then checks settings, world state, on-screen texts, HUD messages and
 * the change-log file. The helpers look for labels, placeholders and buttons only under the panel
 * object, which sits in the custom GUI front layer. Each click runs one engine frame so the panel
 * can react. Objects a test creates go into Made, and every test calls Leave in its finally block,
 * so the next fact in the shared collection starts with the panel closed and no session running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using MidgardPlus;
using MidgardPlus.Content;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>002 MidgardPlus: the admin panel and its tools, run from the plugin's start.</summary>
    [Collection("game")]
    public partial class MidgardAdminTests
    {
        /// <summary>
        /// The shared fixture from the game collection. It is used to join a separate server, read
        /// that server's output lines and find the root folder for extra processes.
        /// </summary>
        private readonly Game game;
        public MidgardAdminTests(Game game) { this.game = game; }

        /// <summary>
        /// Objects created during a test, which Leave destroys. The list is static, so it is shared
        /// by every fact in the class and must be cleared at the end of each one.
        /// </summary>
        private static readonly List<GameObject> Made = new List<GameObject>();

        /// <summary>
        /// Starts a hosted session on a free port under the given player name, then lets three
        /// frames pass before the test acts on the player or the panel.
        /// </summary>
        private static void Host(string player = "Tester")
        {
            GameStart.Start(GameStart.Role.Host, Game.FreePort(), player);
            Engine.Run(3);
        }

        /// <summary>
        /// Tears a test down in a fixed order. It closes the panel if it is open, lets a frame
        /// handle that, destroys the tracked objects and only then stops the session, so the panel
        /// closes while its session still exists.
        /// </summary>
        private static void Leave()
        {
            // F6 toggles the panel, so it is tapped only when the panel is open; tapping it when
            // closed would open it instead.
            if (Panel != null) Input.Tap(KeyCode.F6);
            Engine.Run(1);
            // Entries can already be null (a killed creature the game removed itself), so those
            // are skipped rather than destroyed twice.
            foreach (GameObject go in Made) if (go != null) UnityEngine.Object.DestroyImmediate(go);
            Made.Clear();
            GameStart.Stop();
        }

        /// <summary>
        /// Changes a Synced setting straight through its config entry rather than through the
        /// panel, to put the plugin into a known state before or after a test.
        /// </summary>
        private static void Set<T>(Synced<T> setting, T value) => setting.Entry.Value = value;

        /// <summary>
        /// The open admin window, found by name among the direct children of the custom GUI front
        /// layer. It is null both when that layer does not exist and when the window is closed, and
        /// the tests read null as closed.
        /// </summary>
        private static GameObject Panel
        {
            get
            {
                if (GUIManager.CustomGUIFront == null) return null;
                foreach (Transform child in GUIManager.CustomGUIFront.transform)
                    if (child.name == "MidgardPlusAdmin") return child.gameObject;
                return null;
            }
        }

        /// <summary>
        /// Opens the panel only if it is not already open, because a second F6 tap would close it;
        /// after one frame the window must exist.
        /// </summary>
        private static void OpenPanel()
        {
            if (Panel == null) Input.Tap(KeyCode.F6);
            Engine.Run(1);
            Assert.NotNull(Panel);
        }

        /// <summary>
        /// Every Text label under the root, which defaults to the panel. GetComponentsInChildren
        /// skips inactive objects by default, so labels on hidden tabs are left out, and that is
        /// what lets DoesNotContain checks see a tab as gone.
        /// </summary>
        private static List<string> Texts(GameObject root = null) =>
            (root ?? Panel).GetComponentsInChildren<Text>().Select(t => t.text).ToList();

        /// <summary>
        /// All visible labels joined with " | ", used to make assertion failure messages readable.
        /// </summary>
        private static string All(GameObject root = null) => string.Join(" | ", Texts(root));

        // A button by its own label (not one of the buttons inside it).
        private static Button Find(string label, GameObject root = null) =>
            (root ?? Panel).GetComponentsInChildren<Button>().FirstOrDefault(b => b.GetComponentsInChildren<Text>().Any(t => t.text == label && t.GetComponentInParent<Button>() == b));

        /// <summary>
        /// Invokes the button's onClick directly instead of simulating a pointer, then runs a frame
        /// so the panel can rebuild. A missing button fails with the list of labels that were
        /// visible.
        /// </summary>
        private static void Click(string label, GameObject root = null)
        {
            Button button = Find(label, root);
            Assert.True(button != null, "no button \"" + label + "\" in: " + All(root));
            button.onClick.Invoke();
            Engine.Run(1);
        }

        /// <summary>
        /// Text of the newest message in the HUD's shown list, or an empty string when there is
        /// none. It is used only for failure messages.
        /// </summary>
        private static string LastMessage() => MessageHud.instance.m_shown.Count > 0 ? MessageHud.instance.m_shown.Last().text : "";

        /// <summary>
        /// True if any message still in the HUD's shown list contains the part, so a check still
        /// passes when a later message has arrived after the expected one.
        /// </summary>
        private static bool Said(string part) => MessageHud.instance.m_shown.Any(m => m.text.Contains(part));


        /// <summary>
        /// An input field recognized by its placeholder text, which only counts when the
        /// placeholder is a Text. The first match wins, so fields that share a placeholder need
        /// their own lookup (see the creature amount and level fields).
        /// </summary>
        private static InputField Field(string placeholder) =>
            Panel.GetComponentsInChildren<InputField>().FirstOrDefault(f => f.placeholder is Text t && t.text == placeholder);

        /// <summary>
        /// Sets the text and then lets half a second run, not a single frame, so reactions to the
        /// text such as filtered lists have appeared before the test looks.
        /// </summary>
        private static void Type(string placeholder, string text)
        {
            InputField field = Field(placeholder);
            Assert.True(field != null, "no field \"" + placeholder + "\"");
            field.text = text;
            Engine.RunSeconds(0.5f);
        }

        /// <summary>The card (row) whose title is this text.</summary>
        private static GameObject Card(string title)
        {
            // A card's title is a label whose parent is named Setting. It must equal the title
            // exactly, or be the title followed by two spaces and more text. So "Admin change log
            // x" matches "Admin change log", but "Admin change logs" does not.
            Text label = Panel.GetComponentsInChildren<Text>().FirstOrDefault(t => t.transform.parent != null && t.transform.parent.name == "Setting"
                && (t.text == title || t.text.StartsWith(title + "  ")));
            Assert.True(label != null, "no card \"" + title + "\" in: " + All());
            // Returns the Setting object itself, so Click and field lookups can be limited to that
            // one card.
            return label.transform.parent.gameObject;
        }

        /// <summary>
        /// The pop-up list of choices, found as a direct child of the panel named Picker; null when
        /// no picker is open.
        /// </summary>
        private static GameObject Picker()
        {
            foreach (Transform child in Panel.transform)
                if (child.name == "Picker") return child.gameObject;
            return null;
        }

        /// <summary>
        /// Clicks a choice inside the open picker only. This keeps a same-named button elsewhere
        /// from being hit, such as the Settings tab when the Audit filter's Settings choice is
        /// meant.
        /// </summary>
        private static void Pick(string label)
        {
            GameObject picker = Picker();
            Assert.True(picker != null, "no picker open");
            Click(label, picker);
        }

        /// <summary>
        /// Runs a command line through the command field. It switches to the Admin section first so
        /// the field exists, types the line, then presses Run.
        /// </summary>
        private static void Run(string line)
        {
            Click("Admin");
            Type("Type a command, such as god or spawn Wood 10", line);
            Click("Run");
        }

        /// <summary>The greylings in the world, marked to be cleared when the test leaves.</summary>
        private static List<Character> Greylings()
        {
            // Matches by name prefix, so instance names with extra suffixes are counted as well.
            List<Character> greylings = Character.GetAllCharacters().Where(c => c.name.StartsWith("Greyling")).ToList();
            // Every greyling found is tracked for cleanup, including any that were in the world
            // before this test.
            Made.AddRange(greylings.Select(g => g.gameObject));
            return greylings;
        }

        /// <summary>
        /// The change log lives in the BepInEx root folder. Tests read it directly to check exactly
        /// what line was recorded.
        /// </summary>
        private static string AuditFile => Path.Combine(Paths.BepInExRootPath, "midgardplus-admin-changes.log");

        /// <summary>
        /// Walks the whole layout. F6 opens the window and blocks game input, the nav shows four
        /// sections, each section shows its own tabs, and a second F6 closes the window and
        /// releases input.
        /// </summary>
        [Fact]
        public void PanelKeyOpensTheWindowWithItsFourSectionsAndTheirTabs()
        {
            Host();
            try
            {
                // A fresh host must start with no panel, which also confirms the previous test's
                // Leave closed it.
                Assert.Null(Panel);
                Input.Tap(KeyCode.F6);
                Engine.Run(1);
                Assert.NotNull(Panel);
                // Opening must set GUIManager's input block, and the close at the end must clear
                // it again.
                Assert.True(GUIManager.IsInputBlocked);
                Click("Admin");
                List<string> texts = Texts();
                foreach (string nav in new[] { "Home", "Server", "Game settings", "Admin" }) Assert.Contains(nav, texts);
                // The admin section opens on Commands: its four tabs and the command groups.
                foreach (string tab in new[] { "Commands", "Items", "Creatures", "Players" }) Assert.Contains(tab, texts);
                Assert.Contains("God mode", texts);

                Click("Game settings");
                texts = Texts();
                foreach (string tab in new[] { "Settings", "Presets", "Mods", "Audit" }) Assert.Contains(tab, texts);
                // Creatures is an Admin tab only. Because Texts sees active labels only, its
                // absence shows the admin tabs were hidden when the section changed.
                Assert.DoesNotContain("Creatures", texts);
                Click("Server");
                foreach (string tab in new[] { "Leaderboard", "Factions", "Supporters" }) Assert.Contains(tab, Texts());
                Click("Supporters");
                // Supporters starts in a loading state, so only the notice and a group heading are
                // checked, not any names.
                Assert.Contains("The supporters' names are loading.", Texts());
                Assert.Contains("Bug smashers", Texts());
                Click("Home");
                Assert.Contains("For players", Texts());

                // The size it was given is kept for next time, never below the smallest.
                RectTransform frame = (RectTransform)Panel.transform;
                // On a fresh host the frame's size is exactly 1100 by 760 pixels.
                Assert.Equal(new Vector2(1100f, 760f), frame.sizeDelta);

                Input.Tap(KeyCode.F6);
                Engine.Run(1);
                Assert.Null(Panel);
                Assert.False(GUIManager.IsInputBlocked);
            }
            finally { Leave(); }
        }

        [Fact]
        public void SettingsTabChangesASettingHereAndSaysWhatItTookOrRefused()
        {
            Host();
            try
            {
                // Starting with the log off means the card's button reads Off. The toggle is
                // labelled with its current value, so clicking Off turns the setting On.
                Set(Plugin.AdminChangeLog, false);
                OpenPanel();
                Click("Game settings");
                Click("Settings");
                Assert.Contains("MidgardPlus", Texts());
                // Searching narrows the list, so Card finds the one intended row.
                Type("Search every mod's settings", "Admin change log");
                GameObject card = Card("Admin change log");
                Click("Off", card);
                Assert.True(Plugin.AdminChangeLog.Value);
                Assert.True(Said("Admin change log is now On."), LastMessage());
                // The host's own change is written to the log, marked local.
                Assert.Contains(File.ReadAllLines(AuditFile), l => l.Contains("| midgardplus | 1 - Quality of Life / Admin change log | false -> true | local"));

                // A number that does not parse is refused, and the value stays.
                Type("Search every mod's settings", "Hover stats top items");
                InputField number = Card("Hover stats top items").GetComponentInChildren<InputField>();
                int before = Plugin.HoverStatsTopItems.Value;
                // Setting the text alone commits nothing; the panel reacts to onEndEdit, so the
                // test invokes it with the same text a player would finish with.
                number.text = "lots";
                number.onEndEdit.Invoke("lots");
                Engine.Run(1);
                Assert.Equal(before, Plugin.HoverStatsTopItems.Value);
                Assert.True(Said("Hover stats top items would not take lots; it stays " + before + "."), LastMessage());
                // A valid number sent through the same path is taken, and the setting becomes 12.
                number.onEndEdit.Invoke("12");
                Engine.Run(1);
                Assert.Equal(12, Plugin.HoverStatsTopItems.Value);

                // Only changed shows the two changed rows and not the others.
                Type("Search every mod's settings", "");
                Click("Only changed");
                List<string> shown = Texts();
                Assert.Contains("Hover stats top items", shown);
                // Detailed log was not touched here, so the filter must hide it.
                Assert.DoesNotContain("Detailed log", shown);
                // Pressed a second time to leave the filter off again.
                Click("Only changed");
            }
            finally { Leave(); }
        }

        [Fact]
        public void MicrophonePickerShowsTheLiveLevelAndLetsTheDeviceGoOnClosing()
        {
            Host();
            try
            {
                OpenPanel();
                Click("Game settings");
                Click("Settings");
                // Bringing this card into view shows the level meter, and the meter starts
                // recording from the device with the empty name.
                Type("Search every mod's settings", "Voice microphone device");
                RectTransform level = Panel.GetComponentsInChildren<VoiceMeter>().Single().Level;
                Assert.True(Microphone.IsRecording(""));
                // Feeds 800 samples that alternate between 0.5 and -0.25. After one frame the
                // meter reads 0.5, the loudest sample.
                Microphone.Hear("", Enumerable.Range(0, 800).Select(i => i % 2 == 0 ? 0.5f : -0.25f).ToArray());
                Engine.Run(1);
                Assert.Equal(0.5f, level.anchorMax.x, 3);
                Engine.Run(1);
                // With nothing new heard in the next frame, the level falls back to zero.
                Assert.Equal(0f, level.anchorMax.x);
                // Closing the panel must end the meter's recording, so the device is free again.
                Input.Tap(KeyCode.F6);
                Engine.Run(1);
                Assert.False(Microphone.IsRecording(""));
                // Opened again, the panel keeps its search: the meter records again.
                OpenPanel();
                Click("Game settings");
                Click("Settings");
                // Reopening brings back the kept search, so the meter records again without any
                // typing.
                Assert.True(Microphone.IsRecording(""));
                // Clears the search so later tests open the panel with an empty search.
                Type("Search every mod's settings", "");
            }
            finally { Leave(); }
        }

        [Fact]
        public void MicrophonePickerEndsItsOwnRecordingWhenTheVoiceChatRecordsTheNewDevice()
        {
            Host();
            try
            {
                // With voice chat on and a device chosen, the meter records that device instead of
                // the default one.
                Set(ProximityVoice.Enabled, true);
                ProximityVoice.Device.Value = "Stand-in microphone";
                OpenPanel();
                Click("Game settings");
                Click("Settings");
                Type("Search every mod's settings", "Voice microphone device");
                Assert.True(Microphone.IsRecording("Stand-in microphone"));
                // The voice chat is switched on as the player picks the headset: it records that device.
                ProximityVoice.UseMicrophone.Value = true;
                // Clicking the button that names the current device changes the choice. Afterwards
                // the voice chat records the other device and the meter's recording of the old one
                // has ended.
                Click("Stand-in microphone");
                Assert.True(Microphone.IsRecording("Stand-in headset"));
                Assert.False(Microphone.IsRecording("Stand-in microphone"));
                // The panel keeps its search for the next session: left empty, as found.
                Type("Search every mod's settings", "");
            }
            finally
            {
                // Puts the voice settings back in the reverse order they were set, so other tests
                // start with voice chat off and no device.
                ProximityVoice.UseMicrophone.Value = false;
                ProximityVoice.Device.Value = "";
                Set(ProximityVoice.Enabled, false);
                Leave();
            }
        }

        [Fact]
        public void CommandButtonsToggleCheatsOnThePlayerAndAreRecorded()
        {
            Host();
            try
            {
                // The log is turned on so the record of the god command can be checked below.
                Set(Plugin.AdminChangeLog, true);
                Player me = Player.m_localPlayer;
                OpenPanel();
                Click("Admin");
                Assert.False(me.InGodMode());
                Click("God mode");
                Assert.True(me.InGodMode());
                Assert.True(Said("God mode:True"));
                Click("Ghost mode");
                Assert.True(me.InGhostMode());
                me.SetHealth(10f);
                Click("Heal");
                // Heal must raise health from 10 to exactly the maximum.
                Assert.Equal(me.GetMaxHealth(), me.GetHealth());
                Click("Where am I");
                Assert.True(Said("Player position (X,Y,Z):"), LastMessage());
                // Panel buttons are logged as their command line; here the god command under the
                // command kind.
                Assert.Contains(File.ReadAllLines(AuditFile), l => l.Contains("| command | god | "));

                // A line the panel has no way of its own to run needs the console's cheats.
                Run("raiseskill swords 10");
                Assert.True(Said("raiseskill swords 10 needs cheats on"), LastMessage());
                Console.instance.m_cheat = true;
                // With cheats on, the line is handed to the console, and the console's own reply
                // shows that it got there.
                Run("raiseskill swords 10");
                Assert.Contains("Unknown command: raiseskill", Console.instance.m_chatBuffer);
                // Cheats are switched back off for later tests.
                Console.instance.m_cheat = false;
            }
            finally { Leave(); }
        }

        [Fact]
        public void TimeAndWeatherCommandsMoveTheClockAndHoldTheSky()
        {
            Host();
            try
            {
                OpenPanel();
                Click("Admin");
                // Midday pins the clock through the environment's debug time at 0.5 of a day;
                // Normal day removes the pin.
                Click("Midday");
                Assert.True(EnvMan.instance.m_debugTimeOfDay);
                Assert.Equal(0.5f, EnvMan.instance.m_debugTime);
                Click("Normal day");
                Assert.False(EnvMan.instance.m_debugTimeOfDay);

                double before = ZNet.instance.GetTimeSeconds();
                Click("Skip 30 minutes");
                // A skip of 1800 seconds; the range up to 1830 allows for the frames that run
                // during the click.
                Assert.InRange(ZNet.instance.GetTimeSeconds() - before, 1799.0, 1830.0);
                Assert.True(Said("Skipped 1800 seconds; it is now day " + EnvMan.instance.GetDay() + "."), LastMessage());

                // The weather row: the windiest of the world's weathers, then released.
                Assert.Contains("Biggest waves: SnowStorm", Texts());
                Click("Biggest waves: SnowStorm");
                Assert.Equal("SnowStorm", EnvMan.instance.m_debugEnv);
                // While a weather is held, the row's label shows that weather's name.
                Assert.Contains("Weather: SnowStorm", Texts());
                Click("Release the weather");
                // Releasing empties the debug environment and gives the sky back to the game.
                Assert.Equal("", EnvMan.instance.m_debugEnv);
                // With nothing held, the row reads as the sky wants, and clicking it opens a
                // picker of weathers.
                Click("Weather: as the sky wants");
                Pick("Rain");
                Assert.Equal("Rain", EnvMan.instance.m_debugEnv);
            }
            finally { Leave(); }
        }

        [Fact]
        public void SpawnLinesAndTheCreatureSpawnerPlaceWhatWasAskedFor()
        {
            Host();
            try
            {
                Player me = Player.m_localPlayer;
                OpenPanel();
                // A spawn line with an amount places that many item drops near the player.
                Run("spawn Wood 3");
                List<ItemDrop> woods = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => d.name.StartsWith("Wood")).ToList();
                // The drops stay in the world, so they are tracked for cleanup.
                Made.AddRange(woods.Select(w => w.gameObject));
                Assert.Equal(3, woods.Count);
                // Every drop must land within 8 metres of the player.
                Assert.All(woods, w => Assert.InRange(Vector3.Distance(w.transform.position, me.transform.position), 0f, 8f));
                Assert.True(Said("Spawned 3 Wood at 0 stars."), LastMessage());
                Run("spawn NoSuchThing 2");
                Assert.True(Said("There is no prefab called NoSuchThing."), LastMessage());

                // The Creatures tab: search, pick, amount and level, spawn.
                Click("Creatures");
                Type("Search by name or prefab", "Greyling");
                // The result row is matched by any label inside it named Greyling and is clicked
                // directly.
                Button row = Panel.GetComponentsInChildren<Button>().First(b => b.GetComponentsInChildren<Text>().Any(t => t.text == "Greyling"));
                row.onClick.Invoke();
                Engine.Run(1);
                Assert.Contains("Picked: Greyling (Greyling)", Texts());
                // The amount and level fields share the placeholder 1. The first one takes the
                // amount (2) and the last one the level (3).
                Field("1").text = "2";
                Panel.GetComponentsInChildren<InputField>().Where(f => f.placeholder is Text t && t.text == "1").Last().text = "3";
                Click("Spawn");
                List<Character> greylings = Greylings();
                Assert.Equal(2, greylings.Count);
                // Level 3 is reported as 2 stars, since stars count from level 1: stars = level -
                // 1.
                Assert.All(greylings, g => Assert.Equal(3, g.GetLevel()));
                Assert.True(Said("Spawned 2 Greyling at 2 stars."), LastMessage());
                // The newest spawn comes first in the recently spawned list.
                Assert.Equal("Greyling", AdminTools.RecentlySpawned.First());
            }
            finally { Leave(); }
        }

        [Fact]
        public void WorldCommandsKillCountAndStopSpawns()
        {
            Host();
            try
            {
                Player me = Player.m_localPlayer;
                OpenPanel();
                Run("spawn Greyling 2");
                List<Character> greylings = Greylings();
                Assert.Equal(2, greylings.Count);
                Click("Admin");
                Click("Count creatures");
                // Two greylings count as a single kind of creature.
                Assert.True(Said("1 kinds of creature counted"), LastMessage());
                Click("Kill enemies");
                // A killed creature may already be destroyed, so null counts as dead.
                Assert.All(greylings, g => Assert.True(g == null || g.IsDead()));
                Assert.True(Said("Hit 2 creatures and broke 0 spawners."), LastMessage());
                // The player is not among the creatures that are hit.
                Assert.False(me.IsDead());

                // The spawns button flips the global no-spawn flag, and pressing it twice brings
                // back the starting value.
                bool spawns = SpawnSystem.m_nospawn;
                Click("Spawns on/off");
                Assert.Equal(!spawns, SpawnSystem.m_nospawn);
                Click("Spawns on/off");
                Assert.Equal(spawns, SpawnSystem.m_nospawn);

                // Saving must raise the save count by exactly one.
                int saves = ZNet.instance.m_saveCount;
                Click("Save the world");
                Assert.Equal(saves + 1, ZNet.instance.m_saveCount);
                Assert.True(Said("The world is saved."));
            }
            finally { Leave(); File.Delete(Game.SavedWorld(ZNet.m_worldName)); }
        }

        [Fact]
        public void ChangeLogRecordsMasksRotatesAndIsShownOnTheAuditTab()
        {
            Host();
            try
            {
                Set(Plugin.AdminChangeLog, true);
                // A log past 1 MiB is moved aside before the next line.
                string old = Path.Combine(Paths.BepInExRootPath, "midgardplus-admin-changes.old.log");
                if (File.Exists(old)) File.Delete(old);
                // Writes 1 MiB plus 10 bytes plus a newline, just past the limit, so the next
                // recorded line moves the file aside.
                File.WriteAllText(AuditFile, new string('x', 1024 * 1024 + 10) + "\n");
                OpenPanel();
                Run("tod 0.25 https://discord.com/api/webhooks/123/secretpart");
                // After the move, the log holds only the one new line.
                Assert.True(File.Exists(old));
                string line = File.ReadAllLines(AuditFile).Single();
                // A webhook address in a command line is written with its trailing part replaced
                // by (hidden), so that part never reaches the file.
                Assert.Contains("| command | tod 0.25 https://discord.com/api/webhooks/(hidden) | ", line);
                Assert.DoesNotContain("secretpart", line);
                // Every line carries the user id of the person who ran the command.
                Assert.Contains(UserInfo.IdFor("Tester").ToString(), line);

                // The Audit tab shows the newest lines, filtered by kind and searched.
                Click("Game settings");
                Click("Audit");
                List<string> shown = Texts();
                Assert.Contains(shown, t => t.Contains("tod 0.25"));
                // A footer counts the lines shown out of the total, in the form "x of y lines".
                Assert.Contains(shown, t => t.Contains(" of ") && t.EndsWith(" lines"));
                // The kind filter is a picker; choosing Settings hides the command lines.
                Click("Everything");
                Pick("Settings");
                Assert.DoesNotContain(Texts(), t => t.Contains("tod 0.25"));
                // With the log off, the tab says so.
                Set(Plugin.AdminChangeLog, false);
                Click("Refresh");
                Assert.Contains("The admin change log is off.", Texts());
            }
            finally { Leave(); }
        }

        [Fact]
        public void ModsTabTurnsSteppingAsideOffAndOn()
        {
            Host();
            try
            {
                // Stepping aside starts on, so the switch's button reads On.
                Plugin.StepAsideForOtherMods.Value = true;
                OpenPanel();
                Click("Game settings");
                Click("Mods");
                Assert.Contains("Step aside for other mods", Texts());
                // With no other mod loaded that overlaps a feature, the tab says so.
                Assert.Contains("No other mod overlaps a MidgardPlus feature.", Texts());
                // The button is labelled with the current value: On turns the setting off, and
                // then Off turns it back on.
                Click("On");
                Assert.False(Plugin.StepAsideForOtherMods.Value);
                Click("Off");
                Assert.True(Plugin.StepAsideForOtherMods.Value);
            }
            finally { Leave(); }
        }

        [Fact]
        public void LeaderboardCountsKillsAndDeathsAndSortsByColumn()
        {
            Host("Sigrun");
            try
            {
                Player me = Player.m_localPlayer;
                OpenPanel();
                Run("spawn Greyling 2");
                List<Character> greylings = Greylings();
                foreach (Character g in greylings)
                {
                    // A 10000-damage hit with the player as attacker, so each kill is credited to
                    // that player.
                    HitData hit = new HitData(10000f);
                    hit.SetAttacker(me);
                    g.Damage(hit);
                }
                // A second and a half passes for the deaths to be counted before the board is
                // opened.
                Engine.RunSeconds(1.5f);
                Click("Server");
                Click("Leaderboard");
                // Other players of this world may be on the board too.
                Text name = Panel.GetComponentsInChildren<Text>().FirstOrDefault(t => t.text.Contains(".  Sigrun"));
                Assert.True(name != null, All());
                List<string> cells = name.transform.parent.GetComponentsInChildren<Text>().Select(t => t.text).ToList();
                // Cell 1 is the kills (2) and cell 3 the deaths (0).
                Assert.Equal("2", cells[1]);
                Assert.Equal("0", cells[3]);
                // Name sorts ascending; the refresh asks again.
                Click("Player");
                Click("Refresh");
                Assert.Contains(Texts(), t => t.StartsWith("1.  "));
            }
            finally { Leave(); }
        }

        [Fact]
        public void AClientsKillReachesTheServersBoardAndComesBackOnTheTab()
        {
            // Joins a separate server as a client, so the kill has to cross the network to be
            // counted.
            game.JoinServer("Runa");
            try
            {
                Player me = Player.m_localPlayer;
                // The creature is placed 3 metres beside the player and killed straight away.
                Character greyling = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greyling"), me.transform.position + new Vector3(3f, 0f, 0f), Quaternion.identity).GetComponent<Character>();
                Made.Add(greyling.gameObject);
                HitData hit = new HitData(10000f);
                hit.SetAttacker(me);
                greyling.Damage(hit);
                Engine.RunSeconds(0.5f);
                OpenPanel();
                Click("Server");
                Click("Leaderboard");
                // The kill travels to the server on its own; a board asked for before it lands is refreshed, as a player would.
                string Kills() => Panel.GetComponentsInChildren<Text>().FirstOrDefault(t => t.text.Contains(".  Runa"))?.transform.parent.GetComponentsInChildren<Text>().Select(t => t.text).ToList()[1];
                // Up to ten rounds, each waiting up to one unit of time for the cell to read 1 and
                // pressing Refresh when it does not.
                for (int i = 0; i < 10 && !Engine.RunUntil(() => Kills() == "1", 1); i++) Click("Refresh");
                Assert.True(Kills() == "1", All());
            }
            finally { Leave(); }
        }

        [Fact]
        public void FactionsTabShowsTheStandingOrThatFactionsAreOff()
        {
            Host();
            try
            {
                OpenPanel();
                Click("Server");
                Click("Factions");
                List<string> shown = Texts();
                // Either outcome passes; which one is expected depends on whether factions are on.
                Assert.True(Factions.On ? shown.Contains("Factions") : shown.Contains("NPC factions are off."), All());
            }
            finally { Leave(); }
        }

        [Fact]
        public void PlayersTabOnTheHostListsAndEditsTheServersLists()
        {
            Host("HostPlayer");
            try
            {
                OpenPanel();
                Click("Admin");
                Click("Players");
                // No one else has joined, so the online list is empty and the host is not counted
                // in it.
                Assert.Contains("Online (0)", Texts());
                Type("Player id, such as Steam_7656...", "Steam_123456");
                // Make admin adds the typed id to the server's admin list at once.
                Click("Make admin");
                Assert.True(Said("Steam_123456 is now an admin."), LastMessage());
                Assert.True(ZNet.instance.m_adminList.Contains("Steam_123456"));
                Assert.Contains("Admins (1)", Texts());
                // Banning takes a second press; banning yourself is refused.
                Click("Ban");
                Assert.True(Said("Press again to be sure."));
                Click("Ban");
                Assert.True(ZNet.instance.m_bannedList.Contains("Steam_123456"));
                // With the host's own id in the field, even two presses are refused.
                Type("Player id, such as Steam_7656...", UserInfo.IdFor("HostPlayer").ToString());
                Click("Ban");
                Click("Ban");
                Assert.True(Said("You cannot ban yourself."), LastMessage());
                Click("Unban");
                Assert.False(ZNet.instance.m_bannedList.Contains("Steam_123456"));
                // Taking admin also needs two presses.
                Click("Take admin");
                Click("Take admin");
                Assert.False(ZNet.instance.m_adminList.Contains("Steam_123456"));
            }
            finally { Leave(); }
        }

        [Fact]
        public void TheHostKicksAPlayerWhoJoinedIt()
        {
            // Hosts on a known port so that a second process can join it.
            int port = Game.FreePort();
            GameStart.Start(GameStart.Role.Host, port, "Keeper");
            Engine.Run(3);
            // The visitor is a separate dotnet process running host.dll as a client with its own
            // root folder, with standard input and output redirected.
            var start = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false };
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "host.dll"), "--role", "client", "--port", port.ToString(), "--player", "Visitor", "--root", Path.Combine(game.Root, "visitor") })
                start.ArgumentList.Add(a);
            var visitor = System.Diagnostics.Process.Start(start);
            // The output is read and thrown away, so the child process never stalls on a full
            // pipe.
            visitor.OutputDataReceived += (s, e) => { };
            visitor.BeginOutputReadLine();
            try
            {
                // Waits up to 30 for the visitor to show up among the peers.
                Assert.True(Engine.RunUntil(() => ZNet.instance.GetPeers().Any(p => p.m_playerName == "Visitor"), 30));
                OpenPanel();
                Click("Admin");
                Click("Players");
                Assert.Contains("Online (1)", Texts());
                // The visitor's row is the parent of its label, so Kick is found inside that row
                // only.
                GameObject row = Panel.GetComponentsInChildren<Text>().First(t => t.text.StartsWith("Visitor")).transform.parent.gameObject;
                Click("Kick", row);
                // After one press the visitor is still connected, because kicking takes two
                // presses.
                Assert.True(ZNet.instance.GetPeers().Any(p => p.m_playerName == "Visitor"));
                Click("Kick", row);
                Assert.True(Said("Visitor (" + UserInfo.IdFor("Visitor") + ") was kicked."), LastMessage());
                // Disconnecting takes time, so the test waits up to 10 for the peer to be gone.
                Assert.True(Engine.RunUntil(() => !ZNet.instance.GetPeers().Any(p => p.m_playerName == "Visitor"), 10));
            }
            finally
            {
                // Kills the child process if it is still running, so it does not outlive the test.
                if (!visitor.HasExited) visitor.Kill();
                Leave();
            }
        }

        [Fact]
        public void SteamIdListLocksThePanelToThoseListed()
        {
            Host("Locked");
            try
            {
                // An id list that does not include the host locks the admin section.
                Set(Plugin.AdminPanelSteamIds, "76561198000000001");
                OpenPanel();
                Click("Admin");
                Assert.Contains("The admin panel is limited to the ids on Admin panel Steam IDs.", Texts());
                Assert.DoesNotContain("God mode", Texts());
                Assert.False(AdminPanel.AdminAvailable);
                // The bare number of one's own Steam id opens it.
                Set(Plugin.AdminPanelSteamIds, UserInfo.IdFor("Locked").m_userID);
                Click("Admin");
                Assert.Contains("God mode", Texts());
                Assert.True(AdminPanel.AdminAvailable);
            }
            finally { Set(Plugin.AdminPanelSteamIds, ""); Leave(); }
        }

        [Fact]
        public void ConsoleTakesTheModsVerbsAndRefusesTurnedOffCommands()
        {
            Host();
            try
            {
                // Sets up the terminal so the console exists for TryRunCommand.
                Terminal.InitTerminal();
                // A verb for a part that is not in this build gets an explaining message instead
                // of an error.
                Console.instance.TryRunCommand("midgardplus report");
                Assert.True(Said("midgardplus report: that part of MidgardPlus is not in this build."), LastMessage());
                Console.instance.TryRunCommand("midgardplus dance");
                Assert.True(Said("midgardplus does not know \"dance\"."), LastMessage());
                // The turned-off list is comma separated with spaces, and the console refuses
                // killenemies from it.
                Set(AdminTools.TurnedOff, "killenemies, genloc");
                Console.instance.TryRunCommand("killenemies");
                Assert.Contains("killenemies is turned off on this server.", Console.instance.m_chatBuffer);
                // The list is emptied again so later tests can run every command.
                Set(AdminTools.TurnedOff, "");
            }
            finally { Leave(); }
        }

        [Fact]
        public void GodModeExtrasSpareStaminaOnlyWithTheSwitchOn()
        {
            Host();
            try
            {
                Player me = Player.m_localPlayer;
                // Full stamina at the start. With the extras and god mode both on, using 10 leaves
                // stamina full and stagger damage is refused.
                float full = me.GetStamina();
                Set(Plugin.GodModeExtras, true);
                me.SetGodMode(true);
                me.UseStamina(10f);
                Assert.Equal(full, me.GetStamina());
                Assert.False(me.AddStaggerDamage());
                // With god mode off, the same use costs the full 10.
                me.SetGodMode(false);
                me.UseStamina(10f);
                Assert.Equal(full - 10f, me.GetStamina());
                Set(Plugin.GodModeExtras, false);
            }
            finally { Leave(); }
        }

        [Fact]
        public void TeleportKeyAndAMapClickTakeAnAdminThere()
        {
            Host();
            // A bare Map object with a Minimap added to it, tracked for cleanup.
            GameObject map = new GameObject("Map");
            Made.Add(map);
            try
            {
                Player me = Player.m_localPlayer;
                Minimap minimap = map.AddComponent<Minimap>();
                // The mouse sits 10 pixels right of and 5 pixels below the screen centre.
                Input.mousePosition = new Vector3(Screen.width / 2f + 10f, Screen.height / 2f - 5f, 0f);
                Vector3 was = me.transform.position;
                // A plain map click does not move the player.
                minimap.OnMapLeftClick();
                Assert.Equal(was, me.transform.position);
                // With LeftAlt held, the same click teleports the player. The 10 and -5 pixel
                // offset lands at x 80, z -40.
                Input.Press(KeyCode.LeftAlt);
                Engine.Run(1);
                minimap.OnMapLeftClick();
                Assert.Equal(new Vector3(80f, 0f, -40f), me.transform.position);
                // The key is released so later tests do not see it held.
                Input.Release(KeyCode.LeftAlt);
                Engine.Run(1);
            }
            finally { Leave(); }
        }

        [Fact]
        public void AnAdminClientChangesServerSettingsReadsTheLogAndListsPlayersWhileOthersAreRefused()
        {
            game.JoinServer(Game.ServerAdmin);
            try
            {
                // The server's admin list reaches the client a moment after it joins.
                Assert.True(Engine.RunUntil(() => AdminPanel.RemoteAdmin(), 10));
                // Being a server admin also turns on console cheats for this client.
                Assert.True(Console.instance.IsCheatsEnabled());
                OpenPanel();
                Click("Game settings");
                Click("Settings");
                // The server's change log on, then a server setting changed: both from this client.
                Type("Search every mod's settings", "Admin change log");
                GameObject card = Card("Admin change log");
                // Clicks whatever label the toggle shows, so the local value flips whichever way
                // it was; Change on server then sends that value.
                Click(Plugin.AdminChangeLog.Value ? "On" : "Off", card);
                Click("Change on server", card);
                // On failure, the message adds the server's lines about refusals, RPCs, errors and
                // admins.
                Assert.True(Engine.RunUntil(() => Said("Server: Admin change log is now On."), 10), LastMessage() + "\n" + string.Join("\n", game.ServerLines.Where(l => l.Contains("Refused") || l.Contains("RPC") || l.Contains("Error") || l.Contains("Admin"))));
                Type("Search every mod's settings", "Admin panel remote mods");
                card = Card("Admin panel remote mods");
                // A text setting: the field's text is the value that gets sent.
                card.GetComponentInChildren<InputField>().text = "dk.priletia.valheim.skillreporter";
                Click("Change on server", card);
                Assert.True(Engine.RunUntil(() => Said("Server: Admin panel remote mods is now dk.priletia.valheim.skillreporter."), 10), LastMessage());
                // The server's new value syncs back into the client's own setting.
                Assert.True(Engine.RunUntil(() => Plugin.AdminPanelRemoteMods.Value == "dk.priletia.valheim.skillreporter", 10));
                // The server's output must name the admin peer and the setting it changed.
                Assert.NotNull(game.RunUntilServer(l => l.Contains("Admin peer") && l.Contains("Admin panel remote mods"), 10));

                // The server's log, asked for over the network.
                Engine.RunSeconds(2.1f);
                Click("Audit");
                Assert.True(Engine.RunUntil(() => Texts().Any(t => t.Contains("1 - Quality of Life / Admin panel remote mods")), 10), All());
                // The server's log line names the admin player and their id.
                Assert.Contains(Texts(), t => t.Contains(Game.ServerAdmin) && t.Contains(UserInfo.IdFor(Game.ServerAdmin).ToString()));

                // The server's players and admin list.
                Click("Admin");
                Click("Players");
                Assert.True(Engine.RunUntil(() => Texts().Contains("Online (1)"), 10), All());
                // The admin's own row is marked "you".
                Assert.Contains(Texts(), t => t.StartsWith(Game.ServerAdmin) && t.Contains("you"));
                // The server takes one request a peer each quarter second (of its own clock).
                System.Threading.Thread.Sleep(300);
                Type("Player id, such as Steam_7656...", "Steam_42");
                Click("Make admin");
                Assert.True(Engine.RunUntil(() => Said("Steam_42 is now an admin."), 10), LastMessage());
                Assert.True(Engine.RunUntil(() => Texts().Contains("Admins (2)"), 10), All());
                // Waits again past a quarter second, since the Make admin request has just been
                // sent.
                System.Threading.Thread.Sleep(300);
                // The label must equal the id and sit in an object named Row, so the text typed in
                // the id field is not picked up.
                GameObject row = Panel.GetComponentsInChildren<Text>().First(t => t.text == "Steam_42" && t.transform.parent.name == "Row").transform.parent.gameObject;
                Click("Take admin", row);
                Click("Take admin", row);
                Assert.True(Engine.RunUntil(() => Said("Steam_42 is no longer an admin."), 10), LastMessage());
                // Leaves the admin session before joining again as someone else.
                Leave();

                // Someone not on the server's admin list is turned away each time.
                game.JoinServer("Bystander");
                // A player not on the list gets neither remote admin nor cheats.
                Engine.RunSeconds(0.5f);
                Assert.False(AdminPanel.RemoteAdmin());
                Assert.False(Console.instance.IsCheatsEnabled());
                OpenPanel();
                Click("Game settings");
                Click("Settings");
                Type("Search every mod's settings", "Admin panel remote mods");
                card = Card("Admin panel remote mods");
                // For a non-admin, the Change on server button is not shown at all.
                Assert.Null(Find("Change on server", card));
                // A request sent anyway is refused by the server, and so is the old form of it.
                ZPackage ask = new ZPackage();
                // The request carries mod id, section, key and value as four strings.
                foreach (string word in new[] { "midgardplus", "1 - Quality of Life", "Admin panel remote mods", "x" }) ask.Write(word);
                ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.instance.GetServerPeer().m_uid, "MidgardPlus_AdminSet2", ask);
                Assert.True(Engine.RunUntil(() => Said("Server: Only a server admin may change that setting."), 10), LastMessage());
                // The older RPC name, sent with an empty package, is answered with a message to
                // update.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.instance.GetServerPeer().m_uid, "MidgardPlus_AdminSet", new ZPackage());
                Assert.True(Engine.RunUntil(() => Said("Server: Your MidgardPlus is older than the server's"), 10), LastMessage());
                // The value the admin set earlier is still in place.
                Assert.Equal("dk.priletia.valheim.skillreporter", Plugin.AdminPanelRemoteMods.Value);
                Type("Search every mod's settings", "");
                Click("Audit");
                // The Audit and Players tabs are both refused for a non-admin, and the server logs
                // the attempt.
                Assert.True(Engine.RunUntil(() => Texts().Contains("The server keeps its change log for admins on its list."), 10), All());
                Click("Admin");
                Click("Players");
                Assert.True(Engine.RunUntil(() => Said("Only the server's admins see the player lists."), 10), LastMessage());
                Assert.NotNull(game.RunUntilServer(l => l.Contains("asked for the admin player list without being an admin"), 10));
            }
            finally { Leave(); }
        }

        [Fact]
        public void CommandSearchKeyOpensALineReadyToTypeAndThePaletteFindsWhatItHolds()
        {
            Host();
            try
            {
                // F8 is bound as the search key for this test only; the finally block sets it back
                // to none.
                AdminPanel.SearchKey.Value = new KeyboardShortcut(KeyCode.F8);
                Input.Tap(KeyCode.F8);
                Engine.Run(1);
                InputField line = Field("Type a command, such as god or spawn Wood 10");
                // The command line opens already focused.
                Assert.True(line != null && line.isFocused);
                line.text = "skip";
                Engine.RunSeconds(0.5f);
                // "skip" matches three buttons, and clicking the skiptime suggestion fills the
                // line with the verb and a space.
                Assert.Contains("Buttons that match (3)", Texts());
                Click("skiptime");
                Assert.Equal("skiptime ", line.text);
                line.text = "god";
                Engine.RunSeconds(0.5f);
                // An exact button name shows what Run or Enter would do.
                Assert.Contains("Run or Enter: God mode", Texts());
                line.text = "fly high";
                Engine.RunSeconds(0.5f);
                Assert.Contains("Buttons that match (0)", Texts());
                // Closed by its button.
                line.DeactivateInputField();
                Click("Close");
                Assert.Null(Panel);
            }
            finally { AdminPanel.SearchKey.Value = new KeyboardShortcut(KeyCode.None); Leave(); }
        }

        /// <summary>
        /// A preset's row: its label starts with the name followed by a newline, and the row is
        /// that label's parent.
        /// </summary>
        private static GameObject PresetRow(string name) =>
            Panel.GetComponentsInChildren<Text>().First(t => t.text.StartsWith(name + "\n")).transform.parent.gameObject;

        [Fact]
        public void PresetsKeepASetPutItBackAndUndoIt()
        {
            Host();
            try
            {
                Set(Plugin.AdminChangeLog, true);
                int before = Plugin.HoverStatsTopItems.Value;
                OpenPanel();
                Click("Game settings");
                Click("Presets");
                Click("Save these settings");
                // Saving with no name is refused with the naming rule.
                Assert.True(Said("Give the set a name of up to 60 letters."), LastMessage());
                Type("Name for a set of these settings", "Evening");
                Click("Save these settings");
                // The value is changed after saving, so applying the preset has something to put
                // back.
                Set(Plugin.HoverStatsTopItems, before + 3);
                Click("Apply here", PresetRow("Evening"));
                Assert.Equal(before, Plugin.HoverStatsTopItems.Value);
                // Exactly one setting differed, so one setting changed.
                Assert.True(Said("Preset Evening: 1 settings changed."), LastMessage());
                // Preset changes are logged with "local preset" and the preset's name.
                Assert.Contains(File.ReadAllLines(AuditFile), l => l.Contains("Hover stats top items") && l.EndsWith("| local preset: Evening"));
                // The Undo button shows its count. One undo brings back the value that was set
                // after saving.
                Click("Undo (1)");
                Assert.Equal(before + 3, Plugin.HoverStatsTopItems.Value);
                // The setting goes back to its starting value for later tests.
                Set(Plugin.HoverStatsTopItems, before);
            }
            finally { Leave(); }
        }

        [Fact]
        public void AnAdminPutsAPresetBackOnTheServerWhileOthersAreRefused()
        {
            game.JoinServer(Game.ServerAdmin);
            try
            {
                // The server's settings are in force (its devcommands switch among them) before the set is saved.
                Assert.True(Engine.RunUntil(() => Console.instance.IsCheatsEnabled(), 10));
                // The current value is what the saved set will hold for the log setting.
                bool was = Plugin.AdminChangeLog.Value;
                OpenPanel();
                Click("Game settings");
                Click("Presets");
                Type("Name for a set of these settings", "Server evening");
                Click("Save these settings");
                // The server's change log flipped from the settings tab, then the set puts it back.
                Click("Settings");
                Type("Search every mod's settings", "Admin change log");
                GameObject card = Card("Admin change log");
                // Flips the server's value through the toggle's current label, the same way as in
                // the admin settings test.
                Click(was ? "On" : "Off", card);
                Click("Change on server", card);
                // Waits until the server's change has synced back to this client.
                Assert.True(Engine.RunUntil(() => Plugin.AdminChangeLog.Value != was, 10), LastMessage());
                Type("Search every mod's settings", "");
                Click("Presets");
                // Applying the preset on the server should change that one setting back.
                Click("Change on server", PresetRow("Server evening"));
                Assert.True(Engine.RunUntil(() => Said("Server: Preset Server evening: 1 settings changed."), 10), LastMessage());
                Assert.True(Engine.RunUntil(() => Plugin.AdminChangeLog.Value == was, 10));
                Leave();

                // Someone not on the server's admin list is turned away.
                game.JoinServer("Bystander");
                // A request built by hand: preset name, a count of 1, then section, key and value
                // for each setting.
                ZPackage ask = new ZPackage();
                ask.Write("Sneaky");
                ask.Write(1);
                foreach (string word in new[] { "1 - Quality of Life", "Admin change log", was ? "false" : "true" }) ask.Write(word);
                ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.instance.GetServerPeer().m_uid, AdminPanel.PresetRpc, ask);
                Assert.True(Engine.RunUntil(() => Said("Server: Only a server admin may change that setting."), 10), LastMessage());
                // The server logs the refused attempt together with the preset's name.
                Assert.NotNull(game.RunUntilServer(l => l.Contains("tried the preset Sneaky"), 10));
                // The log setting still holds the value the preset put back.
                Assert.Equal(was, Plugin.AdminChangeLog.Value);
            }
            finally { Leave(); }
        }

        /// <summary>
        /// Any window found by name among the front layer's direct children; null when it is not
        /// open.
        /// </summary>
        private static GameObject Window(string name)
        {
            foreach (Transform child in GUIManager.CustomGUIFront.transform)
                if (child.name == name) return child.gameObject;
            return null;
        }

        [Fact]
        public void BarracksListsTheCompanyAndCarriesOrdersAndTheGearWindow()
        {
            Host("Commander");
            try
            {
                Player me = Player.m_localPlayer;
                // Companions are enabled, and two frames let that take effect.
                Plugin.CompanionsEnabled.Entry.Value = true;
                Engine.Run(2);
                GameObject horn = ObjectDB.instance.GetItemPrefab("MP_CompanionHorn");
                // A clone of the horn item, with its drop prefab set, is placed in the first
                // inventory slot.
                ItemDrop.ItemData item = horn.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = horn;
                Assert.True(me.GetInventory().AddItem(item, new Vector2i(0, 0)));
                // Key 1 uses the first hotbar slot, the horn, after which a companion must exist.
                Input.Tap(KeyCode.Alpha1);
                Engine.Run(3);
                CompanionBehaviour companion = UnityEngine.Object.FindObjectsOfType<CompanionBehaviour>().First();
                Made.Add(companion.gameObject);
                // The companion's ZDO is kept so its stored orders can still be read if the object
                // goes away.
                ZDO zdo = companion.Zdo;

                GameObject house = new GameObject("Barracks");
                Made.Add(house);
                // The barracks is built while inactive, so both components are added before it
                // wakes, and only then activated.
                house.SetActive(false);
                house.transform.position = me.transform.position + new Vector3(2f, 0f, 0f);
                house.AddComponent<ZNetView>();
                CompanionBarracksPiece piece = house.AddComponent<CompanionBarracksPiece>();
                house.SetActive(true);
                // The piece must stand right after it is placed, and interacting with it opens the
                // barracks window.
                Assert.True(piece.Standing);
                Assert.True(piece.Interact(me, false, false));
                GameObject window = Window("MidgardPlusBarracks");
                Assert.NotNull(window);
                Assert.True(Engine.RunUntil(() => Find("Pick", window) != null, 5), All(window));
                // Companion names are the size 16 labels inside Row objects.
                string name = window.GetComponentsInChildren<Text>().First(t => t.transform.parent.name == "Row" && t.fontSize == 16).text;
                Assert.False(string.IsNullOrEmpty(name));
                Click("Pick", window);
                Assert.Contains("Follow me", Texts(window));

                // Stay: he keeps the spot he stands on; rename; then the gear window and back.
                Click("Stay", window);
                Engine.Run(5);
                // Stay empties the follow target stored in the ZDO.
                Assert.Equal("", zdo.GetString(ZDOVars.s_follow, "x"));
                Assert.True(Said(name + " stays."), "[" + name + "] " + LastMessage());
                window.GetComponentsInChildren<InputField>().First().text = "Sigrun";
                Click("Rename", window);
                Engine.Run(5);
                // Rename stores the new name under NameKey.
                Assert.Equal("Sigrun", zdo.GetString(CompanionBehaviour.NameKey, ""));
                Engine.RunSeconds(1f);
                Assert.Contains("Sigrun", Texts(window));

                // The gear window needs the gear setting on.
                CompanionGear.Setting.Entry.Value = true;
                Click("Gear", window);
                // Opening the gear window closes the barracks window.
                Assert.Null(Window("MidgardPlusBarracks"));
                GameObject gear = Window("MidgardPlusLoadout");
                Assert.NotNull(gear);
                Assert.Contains("Worn", Texts(gear));
                Click("Back to the barracks", gear);
                Assert.NotNull(Window("MidgardPlusBarracks"));
                CompanionGear.Setting.Entry.Value = false;

                // Dismissing takes two presses; walking off closes the window.
                window = Window("MidgardPlusBarracks");
                Assert.True(Engine.RunUntil(() => Find("Pick", window) != null, 5));
                Click("Pick", window);
                Click("Dismiss", window);
                // The first Dismiss press only arms the action; the button then reads "Press again
                // to dismiss".
                Assert.False(zdo.GetBool("MP_Dismissed", false));
                Click("Press again to dismiss", window);
                Engine.Run(3);
                // The dismissed flag is set, or the companion is already gone.
                Assert.True(zdo.GetBool("MP_Dismissed", false) || companion == null);
                // Walking 30 metres away closes the window.
                me.transform.position += new Vector3(30f, 0f, 0f);
                Engine.Run(2);
                Assert.Null(Window("MidgardPlusBarracks"));
            }
            finally { CompanionGear.Setting.Entry.Value = false; Leave(); }
        }
    }
}
