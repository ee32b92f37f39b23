// Tests of 002_MidgardPlus's world features, run through the plugin as the host loads it: the villages the
// world is given, found, built, grown, saved per world and steered by the villages command; their news and map
// pins; the settlement sieges' horn and the Ashen start; the resets when a world closes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using MidgardPlus;
using MidgardPlus.Content;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public partial class MidgardWorldTests
    {
        /// <summary>
        /// The shared fixture of the "game" collection. The tests search its Logs for the plugin's
        /// log lines.
        /// </summary>
        private readonly Game game;
        public MidgardWorldTests(Game game) { this.game = game; }

        /// <summary>
        /// AddKey is the stable hash of "MP_VillageAdd", the key whose number tells which level
        /// added a piece.
        /// </summary>
        private static readonly int AddKey = "MP_VillageAdd".GetStableHashCode();

        /// <summary>
        /// Set writes straight to the config entry behind a synced setting.
        /// </summary>
        private static void Set<T>(Synced<T> setting, T value) => setting.Entry.Value = value;

        /// <summary>Villages on with growth (3 days a level), the other world settings at their defaults.</summary>
        private sealed class Villages : IDisposable
        {
            /// <summary>
            /// Growth is on unless asked otherwise. GrowthDays 3 is what the list answers as "a
            /// level takes 3 day(s)".
            /// </summary>
            public Villages(bool growth = true)
            {
                Set(Village.Enabled, true);
                Set(VillageLife.Growth, growth);
                Set(VillageLife.GrowthDays, 3);
            }

            /// <summary>
            /// The game is stopped before the settings go off. AshenShare goes back to 25; settings
            /// not listed here are reset in each test's own finally.
            /// </summary>
            public void Dispose()
            {
                GameStart.Stop();
                Set(Village.Enabled, false);
                Set(VillageLife.Growth, false);
                Set(SettlementSiege.Assaults, false);
                Set(SettlementSiege.AshenShare, 25);
                Set(VillageTiers.Enabled, false);
                Set(Factions.Enabled, false);
                Set(Sieges.Enabled, false);
                Set(SettlementSiege.Raids, false);
                Set(OldWorlds.Enabled, false);
            }
        }

        /// <summary>A host of a world of its own name, run until its locations have their spots.</summary>
        private static string Host(string world = null, Action before = null, [CallerMemberName] string test = null)
        {
            // By default the world takes the calling test's name through CallerMemberName, so each
            // test has its own world and its own record file.
            world ??= test;
            GameStart.Start(GameStart.Role.Host, Game.FreePort(), "Tester", world);
            // before runs after the host starts but before the wait for locations. The wet-land
            // test uses it to raise the water level before villages are placed.
            before?.Invoke();
            // The wait runs frames for up to 20 seconds until ZoneSystem exists and has generated
            // its locations.
            Assert.True(Engine.RunUntil(() => ZoneSystem.instance != null && ZoneSystem.instance.LocationsGenerated, 20), "the world got no locations");
            return world;
        }

        private static List<ZoneSystem.LocationInstance> Sites(string prefab) =>
            ZoneSystem.instance.m_locationInstances.Values.Where(i => i.m_location.m_prefabName == prefab).ToList();

        /// <summary>The local player stands at a spot, and the ground round it is made.</summary>
        private static void GoTo(Vector3 at)
        {
            Player.m_localPlayer.transform.position = at;
            // Three frames after the move are enough for the ground round the spot to be made.
            Engine.Run(3);
        }

        private static List<string> Console() => global::Console.instance.m_chatBuffer;

        private static List<string> Run(string line)
        {
            // Only chat lines added after the command are returned. The count is taken first, and
            // two frames let the command answer.
            int before = Console().Count;
            global::Console.instance.TryRunCommand(line);
            Engine.Run(2);
            return Console().Skip(before).ToList();
        }

        private static List<ZDO> Near(Vector3 at, float reach)
        {
            List<ZDO> found = new List<ZDO>();
            // FindSectorObjects gathers objects from the point's zone and the zones round it. The
            // XZ filter then keeps those within reach, so reach must stay inside that area.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at), new SimulationDistance(2, 0, false), found, null);
            return found.Where(z => Utils.DistanceXZ(z.GetPosition(), at) <= reach).ToList();
        }

        /// <summary>
        /// Each world's village record lives under the config path as
        /// midgardplus-villages-&lt;world&gt;.txt.
        /// </summary>
        private static string RecordFile(string world) => Path.Combine(Paths.ConfigPath, "midgardplus-villages-" + world + ".txt");

        [Fact]
        public void AWorldIsGivenVillagesThatTheScanFindsAndTheCommandListsNearestFirst()
        {
            using (new Villages())
            {
                Host();
                List<ZoneSystem.LocationInstance> start = Sites("MP_VillageStart");
                List<ZoneSystem.LocationInstance> plain = Sites("MP_Village");
                Assert.Single(start);
                // Thirty plain villages are placed, every one at least 600 m from the origin in
                // XZ.
                Assert.Equal(30, plain.Count);
                Assert.All(plain, p => Assert.True(Utils.LengthXZ(p.m_position) >= 600f));
                // The first village's spot is known from the start but not placed until a player
                // comes near.
                Assert.False(start[0].m_placed);

                // The ground round the first village is made as the player comes, and its trader stands in it.
                Vector3 centre = start[0].m_position;
                GoTo(centre + new Vector3(10f, 0f, 0f));
                Assert.True(Sites("MP_VillageStart")[0].m_placed);
                Assert.Contains(Near(centre, 12f), z => z.GetPrefab() == "MP_VillageTrader".GetStableHashCode());

                List<string> lines = Run("villages list");
                // The list verb runs the scan, which logs the village it newly found.
                Assert.Contains(game.Logs, l => l.Contains("The living villages found 1 new village(s)"));
                Assert.Equal("1 village(s) known; a level takes 3 day(s).", lines[0]);
                // The list line is centre x, z, distance, kind, holder, level and points, nearest
                // first.
                Assert.Equal(Mathf.RoundToInt(centre.x) + ", " + Mathf.RoundToInt(centre.z) + ": 10 m away, a village, the Hearthguard, level 0, 0.0 points", lines[1]);

                // An unknown verb answers with the full list of verbs.
                Assert.Equal("Use: villages list, grow, shrink, flip, rest, raid [faction], tiers, war, capitals, give, threat, resolve or turn.", Run("villages bogus").Single());
                Assert.Equal("villages flip done: the village is held by the Ashen Host at level 0.", Run("villages flip").Single());
                Assert.Equal("villages rest done: the village is held by the Ashen Host at level 0.", Run("villages rest").Single());
                // After flip the Ashen Host holds the village, and it does not build, so grow is
                // refused.
                Assert.Equal("That village cannot grow: village growth is off or its holder does not build.", Run("villages grow").Single());
                // Out on the sea no village stands within reach.
                GoTo(new Vector3(6500f, 0f, 0f));
                // 6500 m out on the sea, no village lies within the 300 m the commands look in.
                Assert.Equal("No village within 300 m of you.", Run("villages grow").Single());
            }
        }

        [Fact]
        public void GrowingAVillageBuildsEachLevelRoundItsTraderAndShrinkingTakesTheTopLevelDown()
        {
            using (new Villages())
            {
                Host();
                Vector3 centre = Sites("MP_VillageStart")[0].m_position;
                GoTo(centre + new Vector3(5f, 0f, 5f));
                // Each grow verb answers with the level and also tells the pieces it brings.
                Assert.Equal("villages grow done: the village is held by the Hearthguard at level 1.", Run("villages grow").Single());
                Assert.Contains(MessageHud.instance.m_shown, m => m.text == "the village has grown to level 1: a cooking fire, a table and chairs");
                Run("villages grow");

                // The next visit puts up both levels over frames: four pieces and a villager, then three and a villager.
                Assert.True(Engine.RunUntil(() => Near(centre, 40f).Count(z => z.GetInt("MP_VillageAdd") == 2) == 4, 20), "level 2 was not built");
                List<ZDO> built = Near(centre, 40f);
                // Level 1 stays whole beneath level 2: four pieces and a villager make its five.
                Assert.Equal(5, built.Count(z => z.GetInt("MP_VillageAdd") == 1));
                Assert.Single(built, z => z.GetPrefab() == "piece_cookingstation".GetStableHashCode());
                // One villager per level makes two villagers at level 2; the banner is there only
                // once.
                Assert.Equal(2, built.Count(z => z.GetPrefab() == "MP_Villager".GetStableHashCode()));
                Assert.Single(built, z => z.GetPrefab() == "MP_VillageBanner".GetStableHashCode());
                Assert.Contains(game.Logs, l => l.Contains("Built level 2 onto the village at"));

                Run("villages shrink");
                // Shrink removes every level 2 object and leaves level 1's five standing.
                Assert.True(Engine.RunUntil(() => Near(centre, 40f).All(z => z.GetInt("MP_VillageAdd") != 2), 20), "level 2 was not taken down");
                Assert.Equal(5, Near(centre, 40f).Count(z => z.GetInt("MP_VillageAdd") == 1));
                Assert.Contains(game.Logs, l => l.Contains("Took down 4 piece(s) and villager(s)"));
            }
        }

        [Fact]
        public void TheRecordIsSavedPerWorldAndReadBackAndTheDaysSinceGrowTheVillage()
        {
            string world;
            Vector3 centre;
            int today;
            // Leaving the using block stops the game, and the record is on disk by the time it is
            // read below.
            using (new Villages())
            {
                world = Host();
                centre = Sites("MP_VillageStart")[0].m_position;
                GoTo(centre);
                Run("villages grow");
                today = EnvMan.instance.GetDay();
            }

            string file = RecordFile(world);
            string[] saved = File.ReadAllLines(file);
            string line = Assert.Single(saved);
            string[] parts = line.Split('|');
            // The first five fields are the kind "v", the rounded centre, "0" and 3 points. One
            // grow at three days a level gives those 3.
            Assert.Equal(new[] { "v", Mathf.RoundToInt(centre.x).ToString(), Mathf.RoundToInt(centre.z).ToString(), "0", "3" }, parts.Take(5));

            // The record is the world's own: another world starts with none. Seven days ago it was last counted.
            parts[5] = (today - 7).ToString();
            // Setting the last-counted day seven days back makes the host add seven days on load.
            // The capital and war lines written here must survive the save.
            File.WriteAllText(file, string.Join("|", parts) + "\nc|3|somewhere\nw|12\n");
            using (new Villages())
            {
                Host(world);
                GoTo(centre);
                // Worked: 3 points plus 7 days is 10, and at 3 a level that is level 3.
                Assert.True(Engine.RunUntil(() => game.Logs.Any(l => l.Contains("grew to level 3")), 20), "the days since did not grow the village");
                Assert.Contains(game.Logs, l => l.Contains("The living villages read 1 village(s) from midgardplus-villages-" + world + ".txt"));
                // Three points and seven days: ten, level three.
                Assert.Equal("10", File.ReadAllLines(file)[0].Split('|')[4]);
                Assert.Contains("c|3|somewhere", File.ReadAllLines(file));
                Assert.Contains("w|12", File.ReadAllLines(file));
            }
        }

        /// <summary>
        /// LastMessage is null when nothing has been shown.
        /// </summary>
        private static string LastMessage() => MessageHud.instance.m_shown.Count > 0 ? MessageHud.instance.m_shown[^1].text : null;

        [Fact]
        public void TheHostListsItsVillagesAndPinsTheExploredOnesWithTheirHolderAndLevel()
        {
            using (new Villages())
            {
                Set(Oaths.Enabled, true);
                try
                {
                    Host();
                    Vector3 centre = Sites("MP_VillageStart")[0].m_position;
                    GoTo(centre);
                    Run("villages grow");
                    VillageLife.AskSoon();
                    // The pin's name carries the level: "the village, level 1" after one grow.
                    Assert.True(Engine.RunUntil(() => Minimap.instance.GetAllPins().Any(p => p.m_name == "the village, level 1"), 20), "no pin for the village");
                    Minimap.PinData pin = Minimap.instance.GetAllPins().Single(p => p.m_name == "the village, level 1");
                    // The pin sits 12 m towards -z from the village centre.
                    Assert.Equal(centre + new Vector3(0f, 0f, -12f), pin.m_pos);
                    Assert.Equal(Minimap.PinType.None, pin.m_type);
                    Assert.Equal("MP_Village", pin.m_icon.name);
                    Assert.Equal(1, VillageLife.KnownNear(centre, 10f).Level);
                    // At level 1 with 3 points, the next level needs 6, so 3 days remain.
                    Assert.Equal(3f, VillageLife.DaysToGrow(VillageLife.KnownNear(centre, 10f)));

                    // A village no longer listed, or the feature off, takes its pin away.
                    Set(Village.Enabled, false);
                    Engine.RunSeconds(6f);
                    Assert.DoesNotContain(Minimap.instance.GetAllPins(), p => p.m_name.StartsWith("the village, level"));
                }
                finally { Set(Oaths.Enabled, false); }
            }
        }

        [Fact]
        public void TheWarHornStartsAnAssaultOnAnotherSidesVillageAndRefusesTheRest()
        {
            using (new Villages())
            {
                Set(Oaths.Enabled, true);
                Set(Sieges.Enabled, true);
                Set(SettlementSiege.Assaults, true);
                Set(SettlementSiege.AshenShare, 100);
                // H is bound to the horn, and finally unbinds it.
                SettlementSiege.HornKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.H);
                // Horn taps the key and runs three frames for the answer to be shown.
                void Horn() { Input.Tap(KeyCode.H); Engine.Run(3); }
                try
                {
                    Host();
                    Vector3 start = Sites("MP_VillageStart")[0].m_position;
                    Vector3 plain = Sites("MP_Village").OrderBy(p => Utils.LengthXZ(p.m_position)).First().m_position;
                    GoTo(plain);
                    // Visiting both villages makes the ground round each, so the list shows both
                    // with their holders.
                    GoTo(start);
                    // Every village but the first starts fallen to the Ashen Host.
                    List<string> list = Run("villages list");
                    Assert.Contains(list, l => l.StartsWith(Mathf.RoundToInt(start.x) + ", ") && l.Contains(", the Hearthguard, "));
                    Assert.Contains(list, l => l.StartsWith(Mathf.RoundToInt(plain.x) + ", ") && l.Contains(", the Ashen Host, "));

                    // 200 m from the first village is outside any village, so the horn refuses.
                    GoTo(start + new Vector3(200f, 0f, 0f));
                    Horn();
                    Assert.Equal("Stand in a village to sound the war horn.", LastMessage());
                    GoTo(plain);
                    // Over 2 seconds between blows is needed: a blow within two seconds of the
                    // last gets no answer at all, as the repeat below shows.
                    Engine.RunSeconds(2.1f);
                    Horn();
                    Assert.Equal("Swear an oath to a side before you sound the war horn.", LastMessage());
                    Oaths.Swear(1);
                    Assert.Equal(1, Oaths.Mine);
                    GoTo(start);
                    Engine.RunSeconds(2.1f);
                    Horn();
                    // The first village is never a target, even for a sworn fighter.
                    Assert.Equal("the village is the first village and under the gods' peace.", LastMessage());

                    GoTo(plain);
                    Engine.RunSeconds(2.1f);
                    Horn();
                    // The blow starts the assault event and logs who blew it, against which
                    // village.
                    Assert.Equal(SettlementSiege.AssaultName, RandEventSystem.instance.GetCurrentRandomEvent()?.m_name);
                    Assert.Equal("The war horn sounds: the Hearthguard against the Ashen Host!", LastMessage());
                    Assert.Contains(game.Logs, l => l.Contains("sworn to the Hearthguard, sounded the war horn against the village at " + Mathf.RoundToInt(plain.x)));

                    // A repeat within two seconds gets no answer; after that, the running event keeps another off.
                    int shown = MessageHud.instance.m_shown.Count;
                    Horn();
                    Assert.Equal(shown, MessageHud.instance.m_shown.Count);
                    Engine.RunSeconds(2.1f);
                    Horn();
                    Assert.Equal("Something else is already upon the land; wait for it to pass.", LastMessage());
                    // With the event reset, the village's hour of recovery is what refuses the
                    // next blow. The pattern allows for a few seconds already gone.
                    RandEventSystem.instance.ResetRandomEvent();
                    Engine.RunSeconds(2.1f);
                    Horn();
                    Assert.True(System.Text.RegularExpressions.Regex.IsMatch(LastMessage(), "^the village is still recovering from the last assault: (59:5[0-9]|1:00:00) left.$"), LastMessage());
                }
                finally
                {
                    Set(Oaths.Enabled, false);
                    Set(Sieges.Enabled, false);
                    SettlementSiege.HornKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.None);
                }
            }
        }

        [Fact]
        public void TheFirstVillageIsMarkedOnTheMapAndCompassAndForgottenWhenTheWorldCloses()
        {
            // Growth is off here, so only the first village's marking is under test.
            using (new Villages(growth: false))
            {
                Host();
                Vector3 start = Sites("MP_VillageStart")[0].m_position;
                Assert.True(Engine.RunUntil(() => Minimap.instance.GetAllPins().Any(p => p.m_type == Minimap.PinType.Icon3 && p.m_name == "the village"), 10), "no first-village pin");
                // The first village's pin is Icon3, set exactly at its location.
                Assert.Equal(start, Minimap.instance.GetAllPins().Single(p => p.m_type == Minimap.PinType.Icon3).m_pos);
                Assert.Equal(start, Compass.Markers["village-start"].Where);
                Assert.Contains(game.Logs, l => l.Contains("The first village sits at " + Mathf.RoundToInt(start.x)));
                GameStart.Stop();
                // Stopping the game drops the compass marker.
                Assert.False(Compass.Markers.ContainsKey("village-start"));
            }
        }

        [Fact]
        public void AnAssaultSendsThreeWavesAndOnceEveryDefenderIsDownTheVillageIsTakenWithAChest()
        {
            using (new Villages())
            {
                Set(Oaths.Enabled, true);
                Set(Sieges.Enabled, true);
                Set(SettlementSiege.Assaults, true);
                Set(SettlementSiege.AshenShare, 100);
                Set(Factions.Enabled, true);
                Set(Factions.FameEnabled, true);
                float frame = Engine.FrameSeconds;
                try
                {
                    string world = Host();
                    Vector3 plain = Sites("MP_Village").OrderBy(p => Utils.LengthXZ(p.m_position)).First().m_position;
                    GoTo(plain + new Vector3(3f, 0f, 0f));
                    Run("villages list");
                    Oaths.Swear(1);
                    SettlementSiege.Call();
                    // Call starts the assault at once; the waves then come over later frames.
                    Assert.Equal(SettlementSiege.AssaultName, RandEventSystem.instance.GetCurrentRandomEvent()?.m_name);

                    Engine.FrameSeconds = 0.25f;
                    // Defenders are every Character of the MP_AshenHost group, found afresh on
                    // each call.
                    List<Character> Defenders() => UnityEngine.Object.FindObjectsOfType<Character>().Where(c => c.m_group == "MP_AshenHost").ToList();
                    void KillAll() { foreach (Character c in Defenders()) ZNetScene.instance.Destroy(c.gameObject); }
                    for (int wave = 1; wave <= 3; wave++)
                    {
                        int w = wave;
                        Assert.True(Engine.RunUntil(() => game.Logs.Any(l => l.Contains("Defenders wave " + w + " at the village at " + Mathf.RoundToInt(plain.x))), 20), "no wave " + w);
                        // Three at a level 0 village with one fighter near; the third wave is half, with a champion.
                        Assert.Equal(w < 3 ? 3 : 2, Defenders().Count);
                        KillAll();
                    }
                    Assert.True(Engine.RunUntil(() => RandEventSystem.instance.GetCurrentRandomEvent() == null, 20), "the assault did not end");
                    Assert.Contains(game.Logs, l => l.Contains("was won by the Hearthguard: 1 fighter(s), chest left"));
                    // The won message tells of the chest by the trader, and the village passes to
                    // the Hearthguard at level 0.
                    Assert.Equal("the village is taken, and its hoard is yours: a chest stands by the trader.", LastMessage());
                    Assert.Contains(Run("villages list"), l => l.StartsWith(Mathf.RoundToInt(plain.x) + ", ") && l.Contains(", the Hearthguard, level 0"));
                    Container chest = UnityEngine.Object.FindObjectsOfType<Container>().Single(c => Utils.DistanceXZ(c.transform.position, plain) < 10f);
                    // The chest holds 10 coins.
                    Assert.Equal(10, chest.GetInventory().CountItems("$item_coins"));
                    // The fighter's fame (3 at a level 0 village) and reputation with the Hearthguard are kept for the world.
                    Assert.Equal("Tester|3|5|0|0|0|0|0", File.ReadAllText(Path.Combine(Paths.ConfigPath, "midgardplus-fame-" + world + ".txt")).Trim());
                    // The panel's factions page shows them as the server answers the player.
                    Assert.True(Engine.RunUntil(() => FactionMarkers.FamePoints == 3 && FactionMarkers.HearthguardReputation == 5, 12), "fame not heard");
                }
                finally
                {
                    Engine.FrameSeconds = frame;
                    Set(Oaths.Enabled, false);
                    Set(Sieges.Enabled, false);
                    Set(Factions.FameEnabled, false);
                }
            }
        }

        [Fact]
        public void WithTiersOnEachSizeIsGivenItsCountAndPlacedOnlyWhereTheLandsDangerFitsIt()
        {
            using (new Villages())
            {
                Set(VillageTiers.Enabled, true);
                Host("Sizes");
                // With tiers on, the counts to place are 20 hamlets, 30 villages, 12 towns and 6
                // strongholds.
                Assert.Contains(game.Logs, l => l.Contains("Village tiers on: new land gets hamlets, villages, towns and strongholds by danger (20, 30, 12 and 6 to place)."));
                // Each tier's kind must have sites, and every site's danger must give back that
                // same tier.
                foreach ((string name, VillageTier tier) in new[] { ("MP_VillageHamlet", VillageTier.Hamlet), ("MP_Village", VillageTier.Village), ("MP_VillageTown", VillageTier.Town), ("MP_VillageStronghold", VillageTier.Stronghold) })
                {
                    List<ZoneSystem.LocationInstance> sites = Sites(name);
                    Assert.NotEmpty(sites);
                    Assert.All(sites, site => Assert.Equal(tier, VillageTiers.TierOf(site.m_position)));
                }
                // Towns may stand in the Black Forest, but its danger is a village's: those spots are turned down.
                Assert.Contains(game.Logs, l => l.StartsWith("MidgardPlus: Village site check: MP_VillageTown has 12 of 12 in this world. MidgardPlus turned down") && l.Contains("(0 wet or too low, 0 steep, "));
                // A plain village may stand in the Meadows, Black Forest or Plains.
                Assert.Equal(Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains, ZoneSystem.instance.m_locations.Single(l => l.m_prefabName == "MP_Village").m_biome);

                Set(VillageTiers.Enabled, false);
                // Eleven seconds let the change be seen and logged.
                Engine.RunSeconds(11f);
                Assert.Contains(game.Logs, l => l.Contains("Village tiers off: only the villages of before are placed in new land."));
                // With tiers off, every tier-only location is set to place none.
                Assert.All(ZoneSystem.instance.m_locations.Where(l => VillageTiers.IsTierLocation(l.m_prefabName)), l => Assert.Equal(0, l.m_quantity));
            }
        }

        [Fact]
        public void ClosingAWorldForgetsItsTierStateSoTheNextWorldIsGivenItsOwnSizes()
        {
            using (new Villages())
            {
                Set(VillageTiers.Enabled, true);
                Host("ResetA");
                Assert.NotEmpty(Sites("MP_VillageHamlet"));
                GameStart.Stop();
                // World B's tiered kinds start at no count; they get theirs only if A's synced state was forgotten.
                int before = game.Logs.Count;
                Host("ResetB");
                Assert.NotEmpty(Sites("MP_VillageHamlet"));
                Assert.Contains(game.Logs.Skip(before), l => l.Contains("Village tiers on: new land gets hamlets"));
            }
        }

        [Fact]
        public void WetLandIsTurnedDownWhileVillagesArePlacedAndTheReportSaysWhy()
        {
            using (new Villages())
            {
                // Setting the water level to -3 before placement makes every spot wet or too low,
                // so no plain village is placed.
                Host(before: () => ZoneSystem.instance.m_waterLevel = -3f);
                Assert.Empty(Sites("MP_Village"));
                // The site check report counts the turn-downs by reason. On failure the message
                // holds every site check line.
                Assert.True(game.Logs.Any(l => l.Contains("Village site check: MP_Village has 0 of 30 in this world. MidgardPlus turned down") && l.Contains(" wet or too low, 0 steep, 0 of the wrong danger for its size)") && l.Contains("The rest found no free ground")), string.Join("\n", game.Logs.Where(l => l.Contains("site check"))));
            }
        }

        [Fact]
        public void AVillageOfTheMiddleSizeGetsAWatchtowerAndTheTiersVerbTellsItsDangerAndFoes()
        {
            using (new Villages())
            {
                Set(VillageTiers.Enabled, true);
                // A world of a fixed name: the spot beside its nearest village lies in the same land every run.
                Host("Tiers");
                Vector3 centre = Sites("MP_Village").OrderBy(p => Utils.LengthXZ(p.m_position)).First().m_position;
                GoTo(centre + new Vector3(4f, 0f, 0f));
                List<string> lines = Run("villages tiers");
                // danger is read at the centre for the village line and at the standing spot for
                // the first line; the two may differ.
                float danger = VillageTiers.DangerOf(centre);
                Assert.Equal("The danger where you stand is " + VillageTiers.DangerOf(centre + new Vector3(4f, 0f, 0f)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + ": land for a village.", lines[0]);
                Assert.Equal("The village at " + Mathf.RoundToInt(centre.x) + ", " + Mathf.RoundToInt(centre.z) + " is a village at danger " + danger.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "; its foes are Greydwarf, Greydwarf_Shaman, Skeleton, led by Greydwarf_Elite; 0 more fighter(s) than a plain village.", lines[1]);

                // The watchtower: eight posts, a floor, four half walls and a torch, marked as the village's dressing.
                Assert.True(Engine.RunUntil(() => Near(centre, 40f).Count(z => z.GetInt("MP_VillageDress") == 2) == 14, 20), "no watchtower");
                Assert.Equal(8, Near(centre, 40f).Count(z => z.GetInt("MP_VillageDress") == 2 && z.GetPrefab() == "wood_pole2".GetStableHashCode()));
                // The dressing log counts the pieces taken down and put up: 0 and 14 here.
                Assert.Contains(game.Logs, l => l.Contains("took down 0 and put up 14 piece(s) of its dressing"));
            }
        }

        [Fact]
        public void AClientIsToldTheServersVillagesAndPinsThemWithItsOwnWords()
        {
            // The server runs in its own process with its own root. That root's config turns on
            // villages, growth and oaths, and two records are written for its world.
            string root = Path.Combine(Path.GetTempPath(), "midgard-world-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "config"));
            File.WriteAllText(Path.Combine(root, "config", "midgardplus.cfg"), "[6 - World]\nVillage = true\nVillage growth = true\nFaction oaths = true\n");
            // Both records' last-counted field gets this value, so their points stay as written.
            long today = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 1200;
            // Record one: at 500, 40 with 7 points, which at 3 a level is level 2, 2 days short of
            // 9. Record two: at -700, 90, held by the Ashen Host.
            File.WriteAllText(Path.Combine(root, "config", "midgardplus-villages-StandInWorld.txt"), "v|500|40|1|7|" + today + "|-1|0|-1|0\nv|-700|90|2|0|" + today + "|-1|0|-1|0\n");
            int port = Game.FreePort();
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false };
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "host.dll"), "--role", "server", "--port", port.ToString(), "--root", root })
                start.ArgumentList.Add(a);
            ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
            using Process server = Process.Start(start);
            // Output and error lines both go to one thread-safe queue, since they arrive on other
            // threads.
            server.OutputDataReceived += (o, e) => { if (e.Data != null) lines.Enqueue(e.Data); };
            server.ErrorDataReceived += (o, e) => { if (e.Data != null) lines.Enqueue(e.Data); };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            try
            {
                Stopwatch wait = Stopwatch.StartNew();
                while (!lines.Any(l => l.StartsWith("Started as server")) && wait.Elapsed.TotalSeconds < 30) System.Threading.Thread.Sleep(20);
                GameStart.Start(GameStart.Role.Client, port, "Walker");
                Assert.True(Engine.RunUntil(() => ZNet.instance.GetServerPeer() != null, 20), "client did not connect");
                // Exploring the whole map lets the client pin both villages it hears of.
                Minimap.instance.ExploreAll();
                Assert.True(Engine.RunUntil(() => VillageLife.HeardAll.Count() == 2 && Minimap.instance.GetAllPins().Count(p => p.m_name.StartsWith("the village")) == 2, 30), "the client heard no villages:\n" + string.Join("\n", lines));
                // Worked: the pin 12 m towards -z from 500, 40 lands at 500, 0, 28. A held
                // village's pin names its holder, not its level.
                Assert.Contains(Minimap.instance.GetAllPins(), p => p.m_name == "the village, level 2" && p.m_pos == new Vector3(500f, 0f, 28f));
                Assert.Contains(Minimap.instance.GetAllPins(), p => p.m_name == "the village (held by the Ashen Host)" && p.m_pos == new Vector3(-700f, 0f, 78f));
                Assert.Equal(2f, VillageLife.DaysToGrow(VillageLife.KnownNear(new Vector3(500f, 0f, 40f), 5f)));
                Assert.Contains(lines, l => l.Contains("The living villages read 2 village(s) from midgardplus-villages-StandInWorld.txt"));
            }
            finally
            {
                GameStart.Stop();
                // The server is asked to quit and killed if it has not exited within five seconds.
                // Errors deleting the root are ignored.
                if (!server.HasExited) { server.StandardInput.WriteLine("quit"); if (!server.WaitForExit(5000)) server.Kill(); }
                try { Directory.Delete(root, true); } catch (Exception) { }
            }
        }

        /// <summary>
        /// A border raid at a raid chance of 100. Its record fields and messages are checked for a
        /// raid held and a raid lost.
        /// </summary>
        [Fact]
        public void ABorderRaidComesOnceADayHeldItPaysAndGrowsLostItSetsTheVillageBack()
        {
            using (new Villages())
            {
                Set(Factions.Enabled, true);
                Set(Sieges.Enabled, true);
                Set(SettlementSiege.Raids, true);
                Set(SettlementSiege.RaidChance, 100);
                float frame = Engine.FrameSeconds;
                try
                {
                    string world = Host();
                    Vector3 plain = Sites("MP_Village").OrderBy(p => Utils.LengthXZ(p.m_position)).First().m_position;
                    GoTo(plain + new Vector3(3f, 0f, 0f));
                    Run("villages grow");
                    // Half-second frames bring the raid and its waves inside the waits.
                    Engine.FrameSeconds = 0.5f;
                    List<Character> Raiders() => UnityEngine.Object.FindObjectsOfType<Character>().Where(c => c.m_group == "MP_AshenHost").ToList();

                    // The day's roll sends the Ashen Host; three waves come at the village's edge and are beaten.
                    Assert.True(Engine.RunUntil(() => RandEventSystem.instance.GetCurrentRandomEvent()?.m_name == SettlementSiege.RaidName, 20), "no raid came");
                    Assert.Contains(game.Logs, l => l.Contains("Raiders of the Ashen Host set out for the village at " + Mathf.RoundToInt(plain.x)));
                    Assert.Equal("Raiders! the Ashen Host come for a village of the Hearthguard!", LastMessage());
                    int today = EnvMan.instance.GetDay();
                    // Field 6 of the village's record line keeps the day of the last raid roll.
                    Assert.Equal(today.ToString(), File.ReadAllLines(RecordFile(world))[0].Split('|')[6]);
                    for (int wave = 1; wave <= 3; wave++)
                    {
                        int w = wave;
                        Assert.True(Engine.RunUntil(() => game.Logs.Any(l => l.Contains("Raiders wave " + w + " at the village at " + Mathf.RoundToInt(plain.x))), 20), "no wave " + w);
                        // Each wave's raiders appear between 10 and 20 m from the village centre.
                        Assert.All(Raiders(), r => Assert.InRange(Utils.DistanceXZ(r.transform.position, plain), 10f, 20f));
                        foreach (Character r in Raiders()) ZNetScene.instance.Destroy(r.gameObject);
                    }
                    Assert.True(Engine.RunUntil(() => RandEventSystem.instance.GetCurrentRandomEvent() == null, 20), "the raid did not end");
                    Assert.Equal("the village held against the raiders; they left a chest of spoils behind.", LastMessage());
                    // The held raid raises the points from 3, given by the grow, to 5.
                    Assert.Equal("5", File.ReadAllLines(RecordFile(world))[0].Split('|')[4]);

                    // No second roll that day; a raid sent by hand and left to run its length takes a level.
                    Engine.RunSeconds(40f);
                    Assert.Null(RandEventSystem.instance.GetCurrentRandomEvent());
                    // The command is run at the saved frame length; one-second frames then let the
                    // raid run its length unbeaten.
                    Engine.FrameSeconds = frame;
                    Assert.Equal("villages raid done: the village is held by the Hearthguard at level 1.", Run("villages raid").Single());
                    Engine.FrameSeconds = 1f;
                    Assert.True(Engine.RunUntil(() => RandEventSystem.instance.GetCurrentRandomEvent() == null, 30), "the second raid did not end");
                    // A lost raid takes the village from level 1 back to 0.
                    Assert.Equal("the village fell to the raiders and is back to level 0.", LastMessage());
                }
                finally
                {
                    Engine.FrameSeconds = frame;
                }
            }
        }

        [Fact]
        public void AFactionThreateningAVillageSendsItsRidersAndTheThreatIsKeptUntilResolved()
        {
            using (new Villages())
            {
                Set(Factions.Enabled, true);
                Set(FactionWar.Enabled, true);
                Set(SettlementSiege.RaidChance, 100);
                try
                {
                    string world = Host();
                    Vector3 plain = Sites("MP_Village").OrderBy(p => Utils.LengthXZ(p.m_position)).First().m_position;
                    GoTo(plain + new Vector3(3f, 0f, 0f));
                    // Saved finds the village's record line by its "v|x|z|" start and splits it
                    // into fields.
                    string[] Saved() => File.ReadAllLines(RecordFile(world)).Single(l => l.StartsWith("v|" + Mathf.RoundToInt(plain.x) + "|" + Mathf.RoundToInt(plain.z) + "|")).Split('|');

                    Assert.Equal("villages threat done: the village is held by the Hearthguard at level 0.", Run("villages threat ashen").Single());
                    // From field 10 on, the record keeps the threatening faction, 2 for the Ashen
                    // Host, and the day the threat began.
                    Assert.Equal(new[] { "2", EnvMan.instance.GetDay().ToString() }, Saved().Skip(10));
                    // With border raids off, the threat alone sends the Ashen Host's riders.
                    Assert.True(Engine.RunUntil(() => RandEventSystem.instance.GetCurrentRandomEvent()?.m_name == SettlementSiege.RaidName, 20), "no riders came");
                    Assert.Contains(game.Logs, l => l.Contains("set out against the village at " + Mathf.RoundToInt(plain.x)));

                    Assert.Equal("villages resolve done: the village is held by the Hearthguard at level 0.", Run("villages resolve").Single());
                    // Resolving sets them back to 0 and -1.
                    Assert.Equal(new[] { "0", "-1" }, Saved().Skip(10));
                    // A side cannot threaten its own village.
                    Assert.Empty(Run("villages threat hearthguard"));
                }
                finally
                {
                    Set(FactionWar.Enabled, false);
                    Set(SettlementSiege.RaidChance, 10);
                }
            }
        }

        [Fact]
        public void AWorldMadeBeforeTiersGetsTheNewKindsInLandNobodyHasWalkedOnceByItsHost()
        {
            using (new Villages())
            {
                Host();
                GoTo(Sites("MP_VillageStart")[0].m_position);
                Assert.Empty(Sites("MP_VillageHamlet"));
                Set(VillageTiers.Enabled, true);
                // Eleven seconds let the tiers setting take hold before old worlds are turned on.
                Engine.RunSeconds(11f);
                Set(OldWorlds.Enabled, true);
                Assert.True(Engine.RunUntil(() => game.Logs.Any(l => l.Contains("This world was made before these places existed")), 20), "the old world got nothing");
                Assert.Contains(game.Logs, l => l.Contains("put into land nobody has walked yet: MP_VillageHamlet x20, MP_VillageTown x12, MP_VillageStronghold x6."));
                Vector2s walked = ZoneSystem.GetZone(Player.m_localPlayer.transform.position);
                // No new hamlet is placed yet or lies in the zone the player stands in, and each
                // is where the danger gives a hamlet.
                Assert.All(Sites("MP_VillageHamlet"), h => { Assert.False(h.m_placed); Assert.NotEqual(walked, ZoneSystem.GetZone(h.m_position)); Assert.Equal(VillageTier.Hamlet, VillageTiers.TierOf(h.m_position)); });
                // Once a session: nothing more is added.
                Engine.RunSeconds(5f);
                // Only one such line names the hamlets, so the additions are made once a session.
                Assert.Single(game.Logs, l => l.Contains("This world was made before these places existed") && l.Contains("MP_VillageHamlet x20"));
            }
        }

        [Fact]
        public void PlacingLocationsAndTheSiteCheckAreTimedForTheReport()
        {
            using (new Villages())
            {
                // The timing report is filled with the detailed log on; finally turns it back off.
                Plugin.DetailedLog.Entry.Value = true;
                try
                {
                    Host();
                    GoTo(Sites("MP_VillageStart")[0].m_position);
                    List<string> report = Timing.Report();
                    Assert.Contains(report, l => l.StartsWith("Placing locations in new land (the game's own work and every hook on it): ") && l.Contains(" ms over "));
                    Assert.Contains(report, l => l.StartsWith("Village site check after ZNet.Update: "));
                }
                finally { Plugin.DetailedLog.Entry.Value = false; }
            }
        }

        [Fact]
        public void TradingAtAVillagesTraderHelpsItGrowUpToAPointADay()
        {
            using (new Villages())
            {
                string world = Host();
                Vector3 centre = Sites("MP_VillageStart")[0].m_position;
                GoTo(centre);
                Run("villages list");
                Trader trader = UnityEngine.Object.FindObjectsOfType<Trader>().Single(t => Utils.DistanceXZ(t.transform.position, centre) < 12f);
                Inventory bag = Player.m_localPlayer.GetInventory();
                StoreGui.instance.Show(trader);
                // Twelve Amber are sold one at a time, each a trade.
                for (int i = 0; i < 12; i++)
                {
                    bag.AddItem("Amber", 1, 1, 0, 0L, "", false, false);
                    StoreGui.instance.SelectSellItem(bag.GetAllItems().Single(w => w.m_shared.m_name == "$item_amber"));
                    StoreGui.instance.OnSellItem();
                }
                // Twelve sales give 24 coins, 2 a sale.
                Assert.Equal(24, bag.CountItems("$item_coins"));
                // A tenth of a point a trade, at most one a day.
                string[] saved = File.ReadAllLines(RecordFile(world))[0].Split('|');
                // Worked: twelve trades at a tenth of a point is 1.2, and one a day keeps it at 1.
                Assert.Equal("1", saved[4]);
                Assert.Equal("1", saved[9]);

                // A sale that does not go through (nothing picked) is no trade.
                StoreGui.instance.SelectSellItem(null);
                StoreGui.instance.OnSellItem();
                Assert.Equal(24, bag.CountItems("$item_coins"));
            }
        }

        [Fact]
        public void AStrongholdShutsTheGatesOnItsWallRingForAnAssaultAndOpensThemAfter()
        {
            using (new Villages())
            {
                Set(VillageTiers.Enabled, true);
                Set(Oaths.Enabled, true);
                Set(Sieges.Enabled, true);
                Set(SettlementSiege.Assaults, true);
                Set(SettlementSiege.AshenShare, 100);
                try
                {
                    Host();
                    Vector3 hold = Sites("MP_VillageStronghold").OrderBy(p => Utils.LengthXZ(p.m_position)).First().m_position;
                    GoTo(hold);
                    Run("villages list");
                    // A gate on the wall ring and a door inside the village.
                    ZDO gate = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("wood_gate"), hold + new Vector3(38f, 0f, 0f), Quaternion.identity).GetComponent<ZNetView>().GetZDO();
                    ZDO door = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("wood_door"), hold + new Vector3(0f, 0f, 10f), Quaternion.identity).GetComponent<ZNetView>().GetZDO();
                    gate.Set(ZDOVars.s_state, 1);
                    door.Set(ZDOVars.s_state, 1);
                    Engine.Run(1);
                    Oaths.Swear(1);
                    SettlementSiege.Call();
                    Assert.Equal(SettlementSiege.AssaultName, RandEventSystem.instance.GetCurrentRandomEvent()?.m_name);
                    // The assault shuts only the gate on the ring and logs it; the door keeps its
                    // state.
                    Assert.Equal(0, gate.GetInt(ZDOVars.s_state));
                    Assert.Equal(1, door.GetInt(ZDOVars.s_state));
                    Assert.Contains(game.Logs, l => l.Contains("The stronghold gate at " + Mathf.RoundToInt(hold.x) + ", " + Mathf.RoundToInt(hold.z) + " is shut for the assault."));
                    RandEventSystem.instance.ResetRandomEvent();
                    // Resetting the event opens the gate again, and the assault, cut short, is not
                    // scored.
                    Assert.Equal(1, gate.GetInt(ZDOVars.s_state));
                    Assert.Contains(game.Logs, l => l.Contains("was called off before its end, so it is not scored."));
                }
                finally
                {
                    Set(Oaths.Enabled, false);
                    Set(Sieges.Enabled, false);
                }
            }
        }

        [Fact]
        public void AVillageTheSeaWashesOverIsLeftADrownedRuinThatCommandsPassBy()
        {
            using (new Villages())
            {
                Host();
                Vector3 start = Sites("MP_VillageStart")[0].m_position;
                GoTo(start);
                Assert.Contains(Near(start, 12f), z => z.GetPrefab() == "MP_VillageTrader".GetStableHashCode());
                // A water level of 0 makes the sea wash over the first village's square. Eleven
                // seconds let the site check see it and take its trader and villagers away.
                ZoneSystem.instance.m_waterLevel = 0f;
                Engine.RunSeconds(11f);
                Assert.DoesNotContain(Near(start, 12f), z => z.GetPrefab() == "MP_VillageTrader".GetStableHashCode());
                Assert.Contains(game.Logs, l => l.Contains("Village site check: the village at " + Mathf.RoundToInt(start.x) + ", " + Mathf.RoundToInt(start.z) + " was laid out where the sea washes over its square") && l.Contains("1 trader(s) and 0 villager(s) were taken away"));
                // The drowned village no longer counts, so the commands find none within 300 m.
                Assert.Equal("No village within 300 m of you.", Run("villages grow").Single());
            }
        }
    }
}
