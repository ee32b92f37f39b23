// 001_Groundwork with the stand-ins of the other mods it reaches by reflection: Plantations, CraftFrom
// (zenritor, contract 1), CraftFrom (sighsorry), AzuCraftyBoxes and Path
// of Valheiman. Plugins load once per process, so each run is a child host (role host) with the mod's
// DLL in its <root>/plugins, beside the CompatDriver plugin that plays the scenario and prints
// "RESULT key=value" lines.
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Tests
{
    public sealed class CompatModsTests
    {
        /// <summary>The warnings 001 logs when it turns an integration with one of these mods off.</summary>
        private static readonly string[] IntegrationOff =
        {
            "Plantations seed settings unavailable",
            "CraftFrom planting integration unavailable",
            "Using inventory-only quotes for terrain alternatives",
            "Terrain alternative discounts unavailable",
            "compatibility hook installation failed",
            "PoV Cuttings seed handoff unavailable",
            "Could not remove the inactive PoV seed hook",
        };

        internal static IEnumerable<string> Off(ScenarioRun run) => run.Lines.Where(l => IntegrationOff.Any(l.Contains));

        /// <summary>Runs a host with the mods (and the driver) in its plugins folder until the scenario is done.</summary>
        /// <summary>Files are written under the child's BepInEx config folder first, by their relative path.</summary>
        internal static ScenarioRun Host(string scenario, string[] mods, params (string file, string text)[] configs)
        {
            string root = ChildHost.NewRoot("compat", mods.Append("CompatDriver"), configs);
            try
            {
                using ChildHost host = ChildHost.Start("host", root, Game.FreePort(), null, ("COMPAT_SCENARIO", scenario));
                return host.Finish();
            }
            finally { ChildHost.Delete(root); }
        }

        [Fact]
        public void Each_stand_in_loads_and_Groundwork_keeps_its_integration_on()
        {
            foreach (string mod in new[] { "Plantations", "CraftFrom", "CraftFromSighsorry", "AzuCraftyBoxes", "PathOfValheiman" })
            {
                ScenarioRun run = Host("", new[] { mod });
                Assert.True(run.Has("Loaded plugin groundwork"), string.Join("\n", run.Lines));
                Assert.Empty(Off(run));
            }
        }

        [Fact]
        public void All_five_stand_ins_together_keep_every_integration_on()
        {
            ScenarioRun run = Host("pov", new[] { "Plantations", "CraftFrom", "CraftFromSighsorry", "AzuCraftyBoxes", "PathOfValheiman" });
            Assert.Empty(Off(run));
            Assert.True(run.Has("CraftFrom material contract 1 active for Groundwork planting."));
            Assert.True(run.Has("Path of Valheiman 1.0.0 compatibility active after callback checks"));
            Assert.Equal("0", run["cuttings.raspberry"]);
        }

        [Fact]
        public void Without_the_mods_Groundwork_stays_quiet_and_its_own_pieces_stand()
        {
            ScenarioRun run = Host("plantations-seed", Array.Empty<string>());
            Assert.Empty(Off(run));
            Assert.False(run.Has("compatibility active"));
            Assert.False(run.Has("CraftFrom material contract"));
            Assert.Equal("GW_SeedRaspberryx1", run["raspberry.cost"]);
        }

        /// <summary>plantations-seed.</summary>
        [Fact]
        public void Plantations_seed_replaces_Groundworks_while_its_drop_is_on()
        {
            ScenarioRun run = Host("plantations-seed", new[] { "Plantations" });
            Assert.Empty(Off(run));
            Assert.Equal("GW_SeedRaspberryx1", run["raspberry.cost"]);
            Assert.Equal("GW_SeedBlueberryx1", run["blueberry.cost"]);
            // Its setting flips: the seed providers are invalidated and the raspberry piece now costs its seed.
            Assert.Equal("PL_SeedRaspberryx1", run["raspberry.cost.on"]);
            Assert.Equal("GW_SeedBlueberryx1", run["blueberry.cost.on"]);
            Assert.Equal("GW_SeedRaspberryx1", run["raspberry.cost.off"]);
            // Its own seedlings are not ours to drop seeds for; its registered seed is known.
            Assert.Equal("False", run["seedling.vanilla"]);
            Assert.Equal("PL_SeedRaspberry", run["registered.raspberry"]);
        }

        [Fact]
        public void Plantations_drop_on_from_the_start_is_read_at_bind()
        {
            ScenarioRun run = Host("plantations-seed", new[] { "Plantations" },
                ("radamanto.Plantations.cfg", "[Seeds]\nRaspberryVanillaSeedDrop = true\n"));
            Assert.Equal("PL_SeedRaspberryx1", run["raspberry.cost"]);
        }

        /// <summary>craftfrom-planting.</summary>
        [Fact]
        public void CraftFrom_counts_and_charges_planting_through_its_contract()
        {
            ScenarioRun run = Host("craftfrom-planting", new[] { "CraftFrom" });
            Assert.Empty(Off(run));
            Assert.True(run.Has("CraftFrom material contract 1 active for Groundwork planting."));
            Assert.Equal("True", run["transpiler.have"]);
            Assert.Equal("True", run["transpiler.place"]);
            Assert.Equal("True", run["active"]);
            // One seed in the bag and four in a chest nearby: five crops' worth, clamped to the maximum asked.
            Assert.Equal("5", run["available"]);
            Assert.Equal("2", run["available.max"]);
            Assert.Equal("True", run["have.bag"]);
            // Three crops placed and committed: the bag's seed first, then two from the chest.
            Assert.Equal("3", run["request.placed"]);
            Assert.Equal("3", run["request.completed"]);
            Assert.Equal("0", run["bag.after"]);
            Assert.Equal("2", run["chest.after"]);
            Assert.Equal("2", run["available.after"]);
            // A failed validation charges nothing; a placement that throws is rolled back and rethrown.
            Assert.Equal(("0", "True"), (run["invalid.completed"], run["invalid.reason"]));
            Assert.Equal(("True", "1", "0"), (run["failed.threw"], run["failed.rolled_back"], run["failed.completed"]));
            Assert.Equal("2", run["chest.unchanged"]);
            Assert.Equal("True", run["place.direct"]);
        }

        [Fact]
        public void Without_CraftFrom_the_planting_transpilers_are_not_installed()
        {
            ScenarioRun run = Host("craftfrom-planting", Array.Empty<string>());
            Assert.Equal("False", run["transpiler.have"]);
            Assert.Equal("False", run["active"]);
            Assert.Equal("0", run["available"]);
            Assert.Equal("True", run["have.bag"]);
            Assert.Equal("True", run["request.refused"]);
        }

        /// <summary>terrain-cost-providers: sighsorry's CraftFrom.</summary>
        [Fact]
        public void CraftFrom_sighsorry_stock_counts_in_terrain_quotes()
        {
            ScenarioRun run = Host("terrain-cost", new[] { "CraftFromSighsorry" });
            Assert.Empty(Off(run));
            Assert.Equal(("True", "6", "4"), (run["near.affordable"], run["near.stock"], run["near.needed"]));
            // A chest out of range does not count.
            Assert.Equal(("False", "1", "4"), (run["far.affordable"], run["far.stock"], run["far.needed"]));
            Assert.Equal(("True", "7"), (run["bag2.affordable"], run["bag2.stock"]));
            Assert.Equal("4", run["bill.after"]);
            Assert.Equal("True", run["piece.resources.kept"]);
        }

        /// <summary>terrain-cost-providers: AzuCraftyBoxes, with its prevent, exclusion and leave-in-box rules.</summary>
        [Fact]
        public void AzuCraftyBoxes_stock_counts_in_terrain_quotes_by_its_rules()
        {
            ScenarioRun run = Host("terrain-cost", new[] { "AzuCraftyBoxes" });
            Assert.Empty(Off(run));
            Assert.Equal(("True", "6", "4"), (run["near.affordable"], run["near.stock"], run["near.needed"]));
            Assert.Equal(("False", "1"), (run["far.affordable"], run["far.stock"]));
            Assert.Equal(("True", "7"), (run["bag2.affordable"], run["bag2.stock"]));
            Assert.Equal(("False", "2"), (run["prevented.affordable"], run["prevented.stock"]));
            Assert.Equal(("False", "2"), (run["excluded.affordable"], run["excluded.stock"]));
            Assert.Equal(("True", "5"), (run["leave2.affordable"], run["leave2.stock"]));
        }

        [Fact]
        public void With_both_stock_providers_sighsorrys_CraftFrom_answers()
        {
            ScenarioRun run = Host("terrain-cost", new[] { "CraftFromSighsorry", "AzuCraftyBoxes" });
            Assert.Empty(Off(run));
            // AzuCraftyBoxes' prevent switch and exclusion do not apply: its stock is not asked.
            Assert.Equal(("True", "7"), (run["prevented.affordable"], run["prevented.stock"]));
            Assert.Equal(("True", "7"), (run["excluded.affordable"], run["excluded.stock"]));
        }

        private const string AlternativeRaise = "Hoe:\n  raise: { cost: { Wood: 3, Stone: 3, or: true } }\n";

        /// <summary>End to end: "Wood or Stone" with only Stone in a chest picks the Stone row, builds and pays from the chest.</summary>
        [Theory]
        [InlineData("CraftFromSighsorry")]
        [InlineData("AzuCraftyBoxes")]
        public void Terrain_alternatives_choose_the_row_the_containers_cover(string mod)
        {
            ScenarioRun run = Host("terrain-alt", new[] { mod }, ("Groundwork/terraintools.yml", AlternativeRaise));
            Assert.Empty(Off(run));
            Assert.Equal("True", run["have"]);
            Assert.StartsWith("Stonex", run["bill"]);
            Assert.Equal("True", run["chest.paid"]);
            // With the chest empty no row is affordable, and the piece is refused.
            Assert.Equal("False", run["have.empty"]);
        }

        [Fact]
        public void Without_a_stock_provider_terrain_quotes_use_the_bag()
        {
            ScenarioRun run = Host("terrain-cost", Array.Empty<string>());
            Assert.Equal(("False", "1", "4"), (run["near.affordable"], run["near.stock"], run["near.needed"]));
            Assert.Equal(("False", "2"), (run["bag2.affordable"], run["bag2.stock"]));
            run = Host("terrain-alt", Array.Empty<string>(), ("Groundwork/terraintools.yml", AlternativeRaise));
            Assert.Equal(("False", "False"), (run["have"], run["chest.paid"]));
        }

        /// <summary>terrain-cost-providers: Path of Valheiman's building discount.</summary>
        [Fact]
        public void Path_of_Valheiman_discount_lowers_terrain_quotes()
        {
            ScenarioRun run = Host("terrain-cost", new[] { "PathOfValheiman" },
                ("treextr.pathofvalheiman.cfg", "[Tree]\nBuildDiscount = 0.5\n"));
            Assert.Empty(Off(run));
            // 4 Stone at half price is 2: one in the bag is short, two are enough; the bill itself is untouched.
            Assert.Equal(("False", "1", "2"), (run["near.affordable"], run["near.stock"], run["near.needed"]));
            Assert.Equal(("True", "2", "2"), (run["bag2.affordable"], run["bag2.stock"], run["bag2.needed"]));
            Assert.Equal("4", run["bill.after"]);
        }

        /// <summary>pov-seed-handoff, pov-planting, pov-growth-gather and pov-hives with Groundwork.</summary>
        [Fact]
        public void Path_of_Valheiman_yields_seeds_planting_growth_and_hives_to_Groundwork()
        {
            ScenarioRun run = Host("pov", new[] { "PathOfValheiman" });
            Assert.Empty(Off(run));
            Assert.True(run.Has("Path of Valheiman 1.0.0 compatibility active after callback checks"), string.Join("\n", run.Lines));
            Assert.Equal(("True", "True", "True"), (run["gw.active"], run["gw.coordinate"], run["gw.uses_cultivation"]));
            // pov-seed-handoff: Groundwork's seed drop claims the raspberry, so PoV gives no cutting; the carrot is PoV's.
            Assert.Equal("True", run["claims.raspberry"]);
            Assert.Equal("0", run["cuttings.raspberry"]);
            Assert.Equal("1", run["cuttings.carrot"]);
            // pov-growth-gather: the regrowth rate is stored instead of backdating the picked time.
            Assert.Equal("1.5", run["regrow.rate"]);
            Assert.Equal("0", run["regrow.backdated_s"]);
            Assert.Equal("0.5", run["grow.ratio"]);
            // A plain pick keeps PoV's range pickup; during its air harvest tick the range pickup is suppressed.
            Assert.Equal("True", run["range.plain.neighbour"]);
            Assert.Equal(("True", "False"), (run["range.air.first"], run["range.air.neighbour"]));
            // PoV's Bed Watch hover is skipped while Groundwork's crop hints show; with them off it shows Groundwork's remaining growth.
            Assert.Equal("False", run["hover.bedwatch"]);
            Assert.Equal("True", run["hover.bedwatch.hints_off"]);
            Assert.Equal("True", run["hover.bedwatch.matches"]);
            // pov-planting: mass planting and the sowing table yield while Groundwork owns cultivation.
            Assert.Equal("False", run["massplant.allowed"]);
            Assert.Equal("0", run["sowing.pieces"]);
            Assert.Equal("1", run["massplant.placed"]);
            // PoV's replant still sets the sapling for one seed, and Groundwork sees who replants only during it.
            Assert.Equal(("1", "4"), (run["replant.saplings"], run["replant.seeds_left"]));
            Assert.Equal(("True", "True"), (run["replant.player_seen"], run["replant.player_after"]));
            // Wild sowing controls Groundwork's cultivation pieces (they follow at the next rebuild of the pieces).
            Assert.Equal("GW_SeedRaspberryx1", run["sowing.on.raspberry"]);
            Assert.Equal("absent", run["sowing.off.refreshed.raspberry"]);
            // pov-hives: PoV's time and capacity changes are neutralised; Groundwork reads them through its accessors.
            Assert.Equal("4", run["hive.max_after_update"]);
            Assert.Equal("True", run["hive.secperunit_kept"]);
            Assert.Equal("6", run["hive.base"]);
            Assert.Equal("6", run["hive.effective"]);
        }
    }
}
