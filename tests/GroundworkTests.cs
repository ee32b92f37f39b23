/*
 * Drives Groundwork's farming features end to end, either through a running host or through a
 * client joined to the shared test server, and checks the ZDO data, inventory counts, terrain
 * paint and log lines they leave behind. Every test opens a session with StartHost or JoinAt and
 * closes it with GameStart.Stop. Many tests change plugin settings or YAML rule files, and their
 * finally blocks put these back because later tests in the same collection share that state. The
 * helpers build on each other: Hotbar places items on the first inventory row, Select equips the
 * tool from slot 1 and picks a piece, Key taps a key and runs frames so the game reacts, and Near
 * finds the networked instance a step left at a point.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Groundwork;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Groundwork's farming jobs, run from its start as the host loads it: a host with a local player.</summary>
    [Collection("game")]
    public partial class GroundworkTests
    {
        /// <summary>
        /// The plugin's seed and spore item prefab names, each checked for registration in the seed
        /// test.
        /// </summary>
        private static readonly string[] Seeds =
        {
            "GW_SeedRaspberry", "GW_SeedBlueberry", "GW_SeedCloudberry", "GW_SeedLingonberry", "GW_SeedDandelion",
            "GW_SporeMushroom", "GW_SporeYellowMushroom", "GW_SporeBlueMushroom", "GW_SeedThistle", "GW_SporeSmokePuff", "GW_SporeFiddlehead",
        };
        /// <summary>
        /// Supplied by the xUnit collection fixture. It is used to join the test server and to read
        /// the logs it collected.
        /// </summary>
        private readonly Game game;
        public GroundworkTests(Game game) { this.game = game; }

        /// <summary>
        /// Hosts on a free port so sessions don't collide. It runs three frames so the local player
        /// exists before it is returned.
        /// </summary>
        private static Player StartHost(string name)
        {
            GameStart.Start(GameStart.Role.Host, Game.FreePort(), name);
            Engine.Run(3);
            return Player.m_localPlayer;
        }

        /// <summary>Puts a stack of the item into the first inventory row, at the hotbar column.</summary>
        private static ItemDrop.ItemData Hotbar(Player player, string name, int amount, int column)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            // A clone keeps the stack count and drop prefab set here off the prefab's own item
            // data.
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = amount;
            // AddItem at a grid cell fails when that cell is taken, so the assert catches two
            // stacks placed in one column.
            Assert.True(player.GetInventory().AddItem(item, new Vector2i(column, 0)));
            return item;
        }

        /// <summary>
        /// The frames run after the tap so the game's update reads the input before the caller
        /// checks its effect.
        /// </summary>
        private static void Key(KeyCode key, int frames = 2) { Input.Tap(key); Engine.Run(frames); }

        /// <summary>
        /// An instance must lie within 0.5 m of the spot and have a ZDO, so only networked
        /// instances at that point count. Returns null when none match.
        /// </summary>
        private static T Near<T>(string prefab, Vector3 at) where T : Component =>
            UnityEngine.Object.FindObjectsOfType<T>().FirstOrDefault(c => Utils.GetPrefabName(c.gameObject) == prefab && Vector3.Distance(c.transform.position, at) < 0.5f && c.GetComponent<ZNetView>()?.GetZDO() != null);

        /// <summary>
        /// Counts by the item's shared name key, which is how the inventory identifies stacks, not
        /// by the prefab name.
        /// </summary>
        private static int Count(Player player, string item) => player.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

        /// <summary>Equips the cultivator from hotbar slot 1 and selects the named piece of its table.</summary>
        private static Piece Select(Player player, string tool, string piece)
        {
            // The tool is added only when slot 1 is empty, and 1 is pressed only when the tool
            // isn't already in hand. This way a second call does not press 1 on an equipped tool.
            if (player.GetInventory().GetItemAt(0, 0) == null) Hotbar(player, tool, 1, 0);
            if (player.GetRightItem()?.m_dropPrefab?.name != tool) Key(KeyCode.Alpha1);
            PieceTable table = player.GetBuildTool();
            Assert.NotNull(table);
            // The piece is selected by its index in the table. A missing piece fails with its name
            // instead of passing -1 on.
            int index = table.m_pieces.FindIndex(p => p.name == piece);
            Assert.True(index >= 0, piece + " is not in the " + tool + "'s pieces");
            player.SetSelectedPiece(index);
            return player.GetSelectedPiece();
        }

        /// <summary>
        /// The point two metres ahead of a host player standing at the origin, where a left click
        /// places the selected piece in these tests.
        /// </summary>
        private static readonly Vector3 Front = new Vector3(0f, 0f, 2f);

        /// <summary>The cultivator plants a raspberry in front of the player (at that point) for one seed.</summary>
        private static Pickable PlantRaspberry(Player player, Vector3 at)
        {
            Select(player, "Cultivator", "Pickable_Raspberry");
            Key(KeyCode.Mouse0);
            // Finding the raspberry at that point proves the placement happened. A refused
            // placement leaves Near returning null.
            Pickable planted = Near<Pickable>("Pickable_Raspberry", at);
            Assert.NotNull(planted);
            return planted;
        }

        /// <summary>Joins the test server as that player and stands them at the spot.</summary>
        private Player JoinAt(string name, Vector3 spot)
        {
            // After joining, the local player is a new object, and any reference from an earlier
            // session no longer applies.
            game.JoinServer(name);
            Player player = Player.m_localPlayer;
            player.transform.position = spot;
            return player;
        }

        [Fact]
        public void CultivatorPlantsForageThatIsMarkedPlantedPersistentAndRegrowing()
        {
            Player player = StartHost("Planter");
            Hotbar(player, "GW_SeedRaspberry", 3, 1);
            PieceTable table = ObjectDB.instance.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            foreach (string forage in new[] { "Pickable_Raspberry", "Pickable_Mushroom", "Pickable_Thistle", "Pickable_Fiddlehead" })
                Assert.Contains(table.m_pieces, p => p.name == forage);
            // The piece costs exactly one raspberry seed. Single fails when there are none or
            // several requirements.
            Assert.Equal("GW_SeedRaspberry", table.m_pieces.First(p => p.name == "Pickable_Raspberry").GetComponent<Piece>().m_resources.Single().m_resItem.name);

            Pickable planted = PlantRaspberry(player, Front);
            ZDO zdo = planted.GetComponent<ZNetView>().GetZDO();
            // The planted flag and persistence are set on this instance's ZDO only, while the
            // prefab's ZNetView stays non-persistent.
            Assert.True(zdo.GetBool("Groundwork.Cultivation.Planted".GetStableHashCode()));
            Assert.True(zdo.Persistent);
            Assert.False(GameContent.Prefabs.First(p => p.name == "Pickable_Raspberry").GetComponent<ZNetView>().m_persistent);
            // A fresh planting starts as picked, so it must regrow before harvest. One of the
            // three seeds is spent, and the paid seed's stable hash is kept on the ZDO.
            Assert.True(planted.GetPicked());
            Assert.Equal(2, Count(player, "GW_SeedRaspberry"));
            Assert.Equal("GW_SeedRaspberry".GetStableHashCode(), zdo.GetInt("Groundwork.Cultivation.PaidSeed".GetStableHashCode()));

            // Without a seed nothing is planted.
            player.GetInventory().RemoveItem("$groundwork_item_gw_seedraspberry", 2, -1);
            // Moving 5 m along x puts the placement point at (5, 0, 2), clear of the raspberry
            // already planted.
            player.transform.position = new Vector3(5f, 0f, 0f);
            Key(KeyCode.Mouse0);
            Assert.Null(Near<Pickable>("Pickable_Raspberry", new Vector3(5f, 0f, 2f)));
            GameStart.Stop();
        }

        [Fact]
        public void HarvestDropsTheSeedByTheYamlChanceAndTheCatalogListsTheRows()
        {
            Player player = StartHost("Picker");
            // The revision is an object compared by identity. It stays the same while no rules
            // load and is replaced on each load.
            object before = CultivationSeedCatalog.GetRevision();
            Assert.Same(before, CultivationSeedCatalog.GetRevision());
            try
            {
                // The raspberry row drops its seed at chance 1 for both wild and planted plants.
                // The mushroom row has chance 0 for both.
                Assert.True(GrowthOverrideSystem.Load("cultivation:\n  - { prefab: Pickable_Raspberry, seed: GW_SeedRaspberry, seedDropChance: \"1, 1\" }\n  - { prefab: Pickable_Mushroom, seed: GW_SporeMushroom, seedDropChance: \"0, 0\" }\n", "test.yml"));
                object changed = CultivationSeedCatalog.GetRevision();
                Assert.NotSame(before, changed);
                var rows = new System.Collections.Generic.List<(string, string, float, float, float, bool)>();
                CultivationSeedCatalog.VisitHarvestSeeds((plant, seed, wild, planted, multiplier, cuttings) => rows.Add((plant, seed, wild, planted, multiplier, cuttings)));
                // Only the raspberry row is visited, so a row whose two chances are both zero is
                // left out.
                Assert.Equal(new[] { ("Pickable_Raspberry", "GW_SeedRaspberry", 1f, 1f, 2f, false) }, rows);

                // Two wild forages stand 4 m apart, and E interacts with the nearer raspberry
                // first.
                UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Pickable_Raspberry"), Front, Quaternion.identity);
                UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Pickable_Mushroom"), new Vector3(0f, 0f, 4f), Quaternion.identity);
                Engine.Run(2);
                Key(KeyCode.E);
                Assert.NotNull(Near<ItemDrop>("Raspberry", Front + Vector3.up * 0.5f));
                Assert.NotNull(UnityEngine.Object.FindObjectsOfType<ItemDrop>().FirstOrDefault(d => Utils.GetPrefabName(d.gameObject) == "GW_SeedRaspberry"));

                // The raspberry is destroyed so the next E reaches the mushroom, whose zero chance
                // must drop no spore.
                UnityEngine.Object.Destroy(Near<Pickable>("Pickable_Raspberry", Front).gameObject);
                Engine.Run(2);
                Key(KeyCode.E);
                Assert.NotNull(Near<ItemDrop>("Mushroom", new Vector3(0f, 0.5f, 4f)));
                Assert.Null(UnityEngine.Object.FindObjectsOfType<ItemDrop>().FirstOrDefault(d => Utils.GetPrefabName(d.gameObject) == "GW_SporeMushroom"));
            }
            finally { GrowthOverrideSystem.Load(GrowthOverrideSystem.DefaultYaml, "cultivation.yml"); }
            // Reloading the defaults replaced the revision again, so it differs from the one taken
            // at the start.
            Assert.NotSame(before, CultivationSeedCatalog.GetRevision());
            GameStart.Stop();
        }

        [Fact]
        public void SeedChanceGrowsWithFarmingLevelUpToTheMultiplierAndClamps()
        {
            // At level 0 the base 0.2 stands. At level 50 with multiplier 2 it rises halfway
            // toward 0.4, to 0.3. At level 100 with multiplier 10 it would reach 2, so it is
            // clamped to 1.
            Assert.Equal(0.2f, CultivationSeedSystem.Chance(0.2f, 0f, 2f), 5);
            Assert.Equal(0.3f, CultivationSeedSystem.Chance(0.2f, 50f, 2f), 5);
            Assert.Equal(1f, CultivationSeedSystem.Chance(0.2f, 100f, 10f), 5);
        }

        [Fact]
        public void FertilizerSpendsOnlyTheItemsNeededAndRipensRegrowingForage()
        {
            Player player = StartHost("Gardener");
            Hotbar(player, "GW_SeedRaspberry", 1, 1);
            ItemDrop.ItemData fertilizer = Hotbar(player, "Pukeberries", 5, 2);
            // Each pukeberry is worth 1000 s, shown as "16m 40s" (960 s + 40 s). With true as the
            // last GetTooltip argument, that line is left out.
            Assert.Contains("Fertilizer · 16m 40s per item", ItemDrop.ItemData.GetTooltip(fertilizer, 1, false, 0f, -1, false));
            Assert.DoesNotContain("Fertilizer", ItemDrop.ItemData.GetTooltip(fertilizer, 1, false, 0f, -1, true));

            Pickable planted = PlantRaspberry(player, Front);
            ZDO zdo = planted.GetComponent<ZNetView>().GetZDO();
            // 1500 s of regrowth remain: two items at 1000 s each pay for it.
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 300 * 60);
            // The clock moves 300 min forward first, so the picked time, 16500 s before now, still
            // lies after the world's start.
            long picked = ZNet.instance.GetTime().AddSeconds(1500 - 300 * 60).Ticks;
            zdo.Set(ZDOVars.s_pickedTime, picked);
            // Two items (2000 s) are the fewest that cover 1500 s, so the stack drops from 5 to 3
            // and the forage is ripe at once.
            Key(KeyCode.Alpha3);
            Assert.Equal(3, fertilizer.m_stack);
            Assert.False(planted.GetPicked());

            // A ripe forage has no regrowth left to shorten.
            Key(KeyCode.Alpha3);
            // No item is spent on a target with nothing left to shorten, and the player is shown
            // this message instead.
            Assert.Equal(3, fertilizer.m_stack);
            Assert.Contains(MessageHud.instance.m_shown, m => m.text == "This target cannot be fertilized right now.");
            GameStart.Stop();
        }

        [Fact]
        public void UprootingPlantedForageGivesItsSeedBackAndWildForageStays()
        {
            Player player = StartHost("Uprooter");
            Hotbar(player, "GW_SeedRaspberry", 1, 1);
            Pickable planted = PlantRaspberry(player, Front);
            // The build menu of the cultivator shows how to uproot.
            Key(KeyCode.Mouse1);
            // The hint is a child object in the HUD's build panel, found by its path.
            Transform hint = Hud.instance.m_buildUi.transform.Find("Groundwork_CultivatorMenuHint/Action");
            Assert.NotNull(hint);
            Assert.EndsWith("Uproot planted forage", hint.GetComponent<TMPro.TMP_Text>().text);
            // Planting spent the only seed, so any seed found later must be the refund.
            Assert.Equal(0, Count(player, "GW_SeedRaspberry"));
            // A middle click uproots the piece. The next two frames let the removal and the drop
            // happen.
            Key(KeyCode.Mouse2);
            Engine.Run(2);
            Assert.Null(Near<Pickable>("Pickable_Raspberry", Front));
            ItemDrop refund = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Single(d => Utils.GetPrefabName(d.gameObject) == "GW_SeedRaspberry");
            Assert.Equal(1, refund.m_itemData.m_stack);
            // The refund drops 0.3 m above the ground where the forage stood.
            Assert.Equal(Front.y + 0.3f, refund.transform.position.y, 3);

            // Wild forage, and pieces the cultivator does not manage, stay.
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Pickable_Raspberry"), Front, Quaternion.identity);
            Engine.Run(2);
            Key(KeyCode.Mouse2);
            Engine.Run(2);
            // Forage never planted with the cultivator is not uprooted, so the wild raspberry
            // remains.
            Assert.NotNull(Near<Pickable>("Pickable_Raspberry", Front));
            GameStart.Stop();
        }

        [Fact]
        public void MaturingCropTurnsItsCultivatedVertexBackToUntilled()
        {
            Player player = StartHost("Farmer");
            // Holds the live setting, which the finally block puts back to On for later tests.
            var mode = GroundworkPlugin.Settings.Farming.DepleteSoilOnMaturity;
            try
            {
                Hotbar(player, "CarrotSeeds", 1, 1);
                Select(player, "Cultivator", "cultivate");
                // One cultivate stroke tills both the point in front and the vertex a metre beyond
                // it.
                Key(KeyCode.Mouse0);
                Heightmap map = Heightmap.FindHeightmap(Front);
                Assert.True(map.IsCultivated(Front));
                Assert.True(map.IsCultivated(Front + Vector3.forward));
                Select(player, "Cultivator", "sapling_carrot");
                Key(KeyCode.Mouse0);
                Plant sapling = Near<Plant>("sapling_carrot", Front);
                Assert.NotNull(sapling);
                // The sapling was planted long enough ago to be ripe at its next check, in a world that old.
                ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 12000);
                // The clock moves 12000 s ahead so the plant time, 6000 s ago, lies within the
                // world's age.
                sapling.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().AddSeconds(-6000).Ticks);
                // Eleven seconds give the plant's next check time to run, and three more frames
                // let the ripe pickable spawn.
                Engine.RunSeconds(11f);
                Engine.Run(3);
                Assert.NotNull(Near<Pickable>("Pickable_Carrot", Front));
                // Only the vertex under the crop goes untilled and takes this paint value. The
                // vertex a metre on stays cultivated.
                Assert.False(map.IsCultivated(Front));
                Assert.Equal(new Color(0.6f, 0.498039216f, 0f, 1f), map.GetPaintMask(Front));
                Assert.True(map.IsCultivated(Front + Vector3.forward));

                // With 3x3 the ring around the vertex goes too; with the setting off nothing does.
                mode.Value = GroundworkPlugin.SoilDepletionMode.ThreeByThree;
                // The next vertex, a metre ahead, is still tilled from the first stroke.
                Vector3 next = Front + new Vector3(0f, 0f, 1f);
                Hotbar(player, "CarrotSeeds", 1, 1);
                // The player steps a metre forward so the click lands on that vertex. The carrot
                // sapling is still the selected piece.
                player.transform.position += new Vector3(0f, 0f, 1f);
                Key(KeyCode.Mouse0);
                Near<Plant>("sapling_carrot", next).GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().AddSeconds(-6000).Ticks);
                Engine.RunSeconds(11f);
                Engine.Run(3);
                Assert.False(map.IsCultivated(next));
                // In 3x3 mode the neighbouring vertex to the right goes untilled along with the
                // crop's own vertex.
                Assert.False(map.IsCultivated(next + Vector3.right));
            }
            finally { mode.Value = GroundworkPlugin.SoilDepletionMode.On; }
            GameStart.Stop();
        }

        [Fact]
        public void TerrainToolRangeScalesTheStrokeAndItsCostStaminaAndDurability()
        {
            Player player = StartHost("Digger");
            // The hoe goes into slot 1 so Select equips it without adding another.
            ItemDrop.ItemData hoe = Hotbar(player, "Hoe", 1, 0);
            Hotbar(player, "Stone", 20, 1);
            Piece raise = Select(player, "Hoe", "raise");
            Assert.Equal(2, raise.m_resources.Single().m_amount);
            // Four widening steps raise the stone cost from 2 to 8 and the build stamina shown to
            // 40.
            for (int i = 0; i < 4; i++) Key(KeyCode.KeypadPlus);
            Assert.Equal(8, raise.m_resources.Single().m_amount);
            Assert.Equal(40f, player.GetBuildStamina());
            Key(KeyCode.Mouse0);
            // One stroke charges the scaled cost: 20 − 8 = 12 stones left, 40 stamina taken leaves
            // 60, and the hoe's durability drops to 96.
            Assert.Equal(12, Count(player, "Stone"));
            Assert.Equal(60f, player.GetStamina());
            Assert.Equal(96f, hoe.m_durability);
            // The piece's raise radius is still 2 after the stroke, so widening scales the stroke
            // without rewriting the piece's settings.
            Assert.Equal(2f, raise.GetComponent<TerrainOp>().m_settings.m_raiseRadius);

            // The cultivator's stroke reaches 2.5 m only when widened to 3 m.
            player.GetInventory().RemoveItem(hoe);
            Hotbar(player, "Cultivator", 1, 0);
            Piece cultivate = Select(player, "Cultivator", "cultivate");
            Key(KeyCode.Mouse0);
            Heightmap map = Heightmap.FindHeightmap(Front);
            // A point 2.5 m from the centre lies outside the 2 m paint radius, so its green paint
            // channel stays 0.
            Vector3 edge = Front + new Vector3(2.5f, 0f, 0f);
            Assert.Equal(0f, map.GetPaintMask(edge).g);
            Key(KeyCode.KeypadPlus);
            Key(KeyCode.KeypadPlus);
            Key(KeyCode.Mouse0);
            // Two more steps widen the brush to 3 m, and the same point is now painted.
            Assert.True(map.GetPaintMask(edge).g > 0f);
            Assert.Equal(2f, cultivate.GetComponent<TerrainOp>().m_settings.m_paintRadius);
            // The brushes go back to their own size for the tests after this one.
            Key(KeyCode.KeypadMinus);
            Key(KeyCode.KeypadMinus);
            // Two steps back return the brush to its own 2 m. The defaults are then reloaded so
            // the next test starts with the stock ranges.
            Assert.Equal(2f, TerrainToolRangeSystem.CurrentRadius(cultivate));
            Assert.True(TerrainToolRangeSystem.Load(TerrainToolRangeSystem.DefaultYaml, "terraintools.yml"));
            GameStart.Stop();
        }

        [Fact]
        public void TerrainPieceWithAlternativeMaterialsChargesTheRowThePlayerCanAfford()
        {
            Player player = StartHost("Paver");
            // The hoe's path piece costs either one stone or two wood. Setting or: true makes
            // these alternatives instead of requiring both.
            Assert.True(TerrainToolRangeSystem.Load("Hoe:\n  path: { cost: { Stone: 1, Wood: 2, or: true } }\n", "test.yml"));
            try
            {
                Hotbar(player, "Hoe", 1, 0);
                ItemDrop.ItemData wood = Hotbar(player, "Wood", 5, 2);
                Select(player, "Hoe", "path");
                Engine.Run(2);
                // The HUD hides the native row and shows a card per alternative, the chosen one first.
                Transform cards = Hud.instance.m_requirementItems[0].transform.parent.parent.Find("Groundwork_TerrainAlternatives");
                Assert.NotNull(cards);
                Assert.Equal(0f, Hud.instance.m_requirementItems[0].transform.parent.GetComponent<CanvasGroup>().alpha);
                string[] texts = cards.GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text).ToArray();
                // The texts read have/need: 5 wood of 2 needed, and 0 stone of 1 needed. The
                // affordable wood card comes first.
                Assert.Contains("5/2", texts);
                Assert.Contains("0/1", texts);
                Assert.Contains("or", texts);
                Assert.True(Array.IndexOf(texts, "5/2") < Array.IndexOf(texts, "0/1"));
                Key(KeyCode.Mouse0);
                // Only the wood row is paid: 5 − 2 = 3.
                Assert.Equal(3, wood.m_stack);

                // Both rows affordable: the one whose stack sits earlier in the bag.
                ItemDrop.ItemData stone = Hotbar(player, "Stone", 3, 1);
                Key(KeyCode.Mouse0);
                Assert.Equal(2, stone.m_stack);
                Assert.Equal(3, wood.m_stack);

                // Nothing affordable: nothing is placed.
                player.GetInventory().RemoveItem(stone);
                player.GetInventory().RemoveItem(wood);
                // With neither material in the bag, the click only adds one HUD message.
                int messages = MessageHud.instance.m_shown.Count;
                Key(KeyCode.Mouse0);
                Assert.Equal(messages + 1, MessageHud.instance.m_shown.Count);
            }
            finally { TerrainToolRangeSystem.Load(TerrainToolRangeSystem.DefaultYaml, "terraintools.yml"); }
            GameStart.Stop();
        }

        [Fact]
        public void FertilizingAPlantTheServerOwnsHandsItToTheClientFirst()
        {
            // A spot well away from the other tests' plantings on the shared server.
            Vector3 spot = new Vector3(100f, 0f, 100f), front = spot + Vector3.forward * 2f;
            Player player = JoinAt("Keeper", spot);
            Engine.Run(3);
            Hotbar(player, "GW_SeedRaspberry", 1, 1);
            PlantRaspberry(player, front);
            // The condition is never true, so this simply runs one second before leaving.
            Engine.RunUntil(() => false, 1);
            // Leaving hands the planted forage to the server.
            GameStart.Stop();

            player = JoinAt("Keeper", spot);
            Pickable plant = null;
            // Waits up to 10 s for the server to send the forage to the rejoined client.
            Assert.True(Engine.RunUntil(() => (plant = Near<Pickable>("Pickable_Raspberry", front)) != null, 10));
            ZDO zdo = plant.GetComponent<ZNetView>().GetZDO();
            // The server owns the forage, so applying fertilizer has to take ownership first.
            Assert.False(zdo.IsOwner());
            long picked = zdo.GetLong(ZDOVars.s_pickedTime);
            // One item, 1000 s: less than the server's young world has run.
            ItemDrop.ItemData fertilizer = Hotbar(player, "Pukeberries", 1, 2);
            Engine.Run(3);
            Key(KeyCode.Alpha3);
            // The item leaves the inventory once the fertilizer is applied. The client then owns
            // the ZDO, and the picked time is exactly 1000 s earlier.
            Assert.True(Engine.RunUntil(() => !player.GetInventory().ContainsItem(fertilizer), 10), "the fertilizer was not applied");
            Assert.True(zdo.IsOwner());
            Assert.Equal(picked - 1000 * TimeSpan.TicksPerSecond, zdo.GetLong(ZDOVars.s_pickedTime));
            GameStart.Stop();
        }

        [Fact]
        public void GrowthYamlOverridesForagingAndPlantBiomesBesideCropsHivesAndRangePickup()
        {
            StartHost("Warden");
            GameObject raspberry = ZNetScene.instance.GetPrefab("Pickable_Raspberry");
            // The carrot pickable counts as cultivated for the scythe, while the raspberry does
            // not.
            Assert.True(ScytheHarvestSystem.IsCultivatedPickablePrefab(ZNetScene.instance.GetPrefab("Pickable_Carrot")));
            Assert.False(ScytheHarvestSystem.IsCultivatedPickablePrefab(raspberry));
            Pickable wild = UnityEngine.Object.Instantiate(raspberry, new Vector3(0f, 0f, 9f), Quaternion.identity).GetComponent<Pickable>();
            Plant sapling = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("sapling_carrot"), new Vector3(3f, 0f, 9f), Quaternion.identity).GetComponent<Plant>();
            Assert.True(FarmingSkillSystem.IsForagingTarget(wild));
            // By default the sapling has no YAML plant rule.
            Assert.False(GrowthOverrideSystem.TryGetPlantRule(sapling, out _));
            try
            {
                // The raspberry stops counting as a foraging target, and the carrot sapling may
                // grow only in Swamp.
                Assert.True(GrowthOverrideSystem.Load("pickables:\n  - { prefab: Pickable_Raspberry, farming: { foragingTarget: false } }\nplants:\n  - { prefab: sapling_carrot, biomes: { names: [Swamp] } }\n", "test.yml"));
                Assert.False(FarmingSkillSystem.IsForagingTarget(wild));
                Assert.True(GrowthOverrideSystem.TryGetPlantRule(sapling, out var rule) && rule.HasBiomeOverride);
                // The terrain at the sapling is not Swamp, so the override rejects it.
                Assert.False(GrowthOverrideSystem.IsBiomeAllowed(rule.BiomeMask, Heightmap.FindHeightmap(sapling.transform.position), sapling.transform.position));
                // A broken file keeps what was loaded.
                Assert.False(GrowthOverrideSystem.Load("plants:\n  - { prefab: sapling_carrot, biomes: { names: [Nowhere] } }\n", "test.yml"));
                // Loading returns false and logs the exact reason, and the earlier rules stay
                // active, as the foraging check after it shows.
                Assert.Contains(game.Logs, l => l == "Groundwork: Invalid test.yml. Plant 'sapling_carrot': unknown biome 'Nowhere'.");
                Assert.False(FarmingSkillSystem.IsForagingTarget(wild));
            }
            finally { GrowthOverrideSystem.Load(GrowthOverrideSystem.DefaultYaml, "cultivation.yml"); }

            Beehive hive = new GameObject("hive").AddComponent<Beehive>();
            // A bare hive reports its own max honey.
            Assert.Equal(hive.m_maxHoney, BeehivePollinationSystem.GetEffectiveMaxHoney(hive, true));
            // Suppression nests. Disposing the inner handle twice counts only once and leaves the
            // outer one active, and only disposing the outer lifts it.
            FarmingSkillSystem.RangePickupSuppression outer = FarmingSkillSystem.SuppressRangePickup();
            FarmingSkillSystem.RangePickupSuppression inner = FarmingSkillSystem.SuppressRangePickup();
            inner.Dispose();
            inner.Dispose();
            Assert.True(FarmingSkillSystem.RangePickupSuppressed);
            outer.Dispose();
            Assert.False(FarmingSkillSystem.RangePickupSuppressed);
            // The crop hint mode reads On again.
            Assert.Equal(CropHoverHintMode.On, GroundworkToolsDomain.CropHoverHintMode);
            UnityEngine.Object.DestroyImmediate(hive.gameObject);
            GameStart.Stop();
        }

        [Fact]
        public void CropMaturingOnAClientDepletesGroundWhoseTerrainTheServerOwns()
        {
            // Another distant spot on the shared server, away from the other client tests.
            Vector3 spot = new Vector3(200f, 0f, 200f), front = spot + Vector3.forward * 2f;
            Player player = JoinAt("Tiller", spot);
            Engine.Run(3);
            Select(player, "Cultivator", "cultivate");
            Key(KeyCode.Mouse0);
            Assert.True(Heightmap.FindHeightmap(front).IsCultivated(front));
            Engine.RunUntil(() => false, 1);
            // Leaving hands the zone's terrain to the server.
            GameStart.Stop();

            player = JoinAt("Tiller", spot);
            Heightmap map = null;
            Assert.True(Engine.RunUntil(() => (map = Heightmap.FindHeightmap(front)) != null && map.IsCultivated(front), 10));
            // The server now owns this zone's terrain compiler, so the client cannot repaint the
            // ground itself.
            Assert.False(TerrainComp.FindTerrainCompiler(front).IsOwner());
            Hotbar(player, "CarrotSeeds", 1, 1);
            Select(player, "Cultivator", "sapling_carrot");
            Key(KeyCode.Mouse0);
            // The server's world is younger than the crop's grow time: the grow time is cut so it ripens at its next check.
            Plant sapling = Near<Plant>("sapling_carrot", front);
            // Both grow times are set to 1 s so the crop ripens at its next check.
            sapling.m_growTime = sapling.m_growTimeMax = 1f;
            Engine.RunSeconds(11f);
            // The ground goes untilled only once the server depletes it. The vertex a metre ahead
            // stays tilled.
            Assert.True(Engine.RunUntil(() => !map.IsCultivated(front), 10), "the server did not deplete the soil");
            Assert.True(map.IsCultivated(front + Vector3.forward));
            GameStart.Stop();
        }

        [Fact]
        public void ForageAClientUprootsGivesItsSeedBackFromTheServer()
        {
            Vector3 spot = new Vector3(-100f, 0f, 100f), front = spot + Vector3.forward * 2f;
            Player player = JoinAt("Weeder", spot);
            Engine.Run(3);
            Hotbar(player, "GW_SeedRaspberry", 1, 1);
            PlantRaspberry(player, front);
            Engine.RunUntil(() => false, 1);
            // A middle click uproots the forage right after planting, and it disappears on the
            // client.
            Key(KeyCode.Mouse2);
            Assert.Null(Near<Pickable>("Pickable_Raspberry", front));
            ItemDrop refund = null;
            Assert.True(Engine.RunUntil(() => (refund = UnityEngine.Object.FindObjectsOfType<ItemDrop>()
                .FirstOrDefault(d => Utils.GetPrefabName(d.gameObject) == "GW_SeedRaspberry" && Vector3.Distance(d.transform.position, front) < 1f)) != null, 10),
                "the server gave no seed back");
            // This client does not own the seed drop, so the server spawned it.
            Assert.False(refund.GetComponent<ZNetView>().IsOwner());
            GameStart.Stop();
        }

        [Fact]
        public void TheServersFarmingSettingsRuleTheClientWhileItIsJoined()
        {
            var multiplier = GroundworkPlugin.Settings.Farming.SeedChanceMultiplier;
            // A local value different from the server's, so the test can see the server's value
            // replace it and the local one return.
            multiplier.Value = 5f;
            int changes = 0;
            EventHandler counted = (s, e) => changes++;
            multiplier.SettingChanged += counted;
            try
            {
                game.JoinServer("Steward");
                Assert.True(Engine.RunUntil(() => multiplier.Value == 2f, 10), "the server's value did not arrive");
                Assert.False(GroundworkPlugin.ConfigSync.IsSourceOfTruth);
                // Receiving the server's value fires exactly one change event. Leaving restores 5
                // and makes this instance the source of truth again.
                Assert.Equal(1, changes);
                GameStart.Stop();
                Assert.Equal(5f, multiplier.Value);
                Assert.True(GroundworkPlugin.ConfigSync.IsSourceOfTruth);
            }
            finally
            {
                multiplier.SettingChanged -= counted;
                // Leaves the setting at 2, the value the server sent, whatever the test's outcome.
                multiplier.Value = 2f;
            }
        }

        [Fact]
        public void SeedItemsAreRegisteredInTheDatabaseAndSceneAndAClashUnregistersWithAWarning()
        {
            StartHost("Sower");
            // Each seed's stack size must match the game's carrot seeds.
            GameObject carrot = ObjectDB.instance.GetItemPrefab("CarrotSeeds");
            foreach (string id in Seeds)
            {
                GameObject seed = ObjectDB.instance.GetItemPrefab(id);
                Assert.NotNull(seed);
                Assert.Same(seed, ZNetScene.instance.GetPrefab(id));
                ItemDrop.ItemData.SharedData shared = seed.GetComponent<ItemDrop>().m_itemData.m_shared;
                // Each seed is found by name in ObjectDB and ZNetScene and by its shared data. It
                // uses a groundwork item key and localizes to text with no unresolved key.
                Assert.Same(seed, ObjectDB.instance.GetItemPrefab(shared));
                Assert.Equal("$groundwork_item_" + id.ToLowerInvariant(), shared.m_name);
                Assert.Equal(carrot.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize, shared.m_maxStackSize);
                Assert.DoesNotContain("$", Localization.instance.Localize(shared.m_name));
            }
            Assert.Equal("Mushroom spores", Localization.instance.Localize("$groundwork_item_gw_sporemushroom"));

            // Another prefab under one of the seeds' names: the seed leaves every registry, with one warning.
            ObjectDB world = ObjectDB.instance;
            // A plain prefab that carries the name of one seed.
            GameObject clash = new GameObject("GW_SeedThistle");
            clash.AddComponent<ItemDrop>();
            GameObject holder = new GameObject("db");
            // Components added to an inactive object don't run Awake until it is activated. So the
            // second ObjectDB wakes only after its list holds the game's items and the clash.
            holder.SetActive(false);
            ObjectDB other = holder.AddComponent<ObjectDB>();
            other.m_items.AddRange(GameContent.Items);
            other.m_items.Add(clash);
            holder.SetActive(true);
            Assert.Same(clash, other.GetItemPrefab("GW_SeedThistle"));
            // After that Awake the thistle seed is gone from the first database and from the
            // scene, and exactly one warning is logged.
            Assert.Null(world.GetItemPrefab("GW_SeedThistle"));
            Assert.Null(ZNetScene.instance.GetPrefab("GW_SeedThistle"));
            Assert.Single(game.Logs, l => l == "Groundwork: Cannot register seed 'GW_SeedThistle': its prefab name or stable hash is already in use.");
            // DestroyImmediate removes the second database and the clash at once, so neither
            // lingers into the next test.
            UnityEngine.Object.DestroyImmediate(holder);
            UnityEngine.Object.DestroyImmediate(clash);
            GameStart.Stop();
        }
    }
}
