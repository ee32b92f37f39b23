// 001_Groundwork with the mod stand-ins dropped into a child host's plugins
// (CompatModsTests.Host, CuisineTests.CellHost): Path of Valheiman's wild regrowth and hive rates, planting paid
// through CraftFrom, Cuisine's soils in the planting rules.
using System;
using Xunit;

namespace Tests
{
    public sealed class GroundworkFarmingCompatTests
    {
        /// <summary>A wild forage regrows by PoV's stored rate; the rate goes once it has regrown.</summary>
        [Fact]
        public void Path_of_Valheiman_wild_regrowth_rate_speeds_the_respawn()
        {
            ScenarioRun run = CompatModsTests.Host("pov-regrowth", new[] { "PathOfValheiman" });
            Assert.Empty(CompatModsTests.Off(run));
            Assert.Equal("1.5", run["rate"]);
            // 300 minutes at 1.5 times the speed: 200 minutes remain.
            Assert.Equal("12000", run["remaining_s"]);
            Assert.Equal(("False", "True"), (run["fast.picked"], run["plain.picked"]));
            Assert.Equal("1", run["rate.after"]);
        }

        /// <summary>A hive holds PoV's raised capacity and makes honey at its hive speed.</summary>
        [Fact]
        public void Path_of_Valheiman_hive_stats_set_the_hives_capacity_and_speed()
        {
            ScenarioRun run = CompatModsTests.Host("pov-hives", new[] { "PathOfValheiman" });
            Assert.Empty(CompatModsTests.Off(run));
            Assert.Equal(("Meadows", "1.3"), (run["biome"], run["speed"]));
            Assert.Equal("3", run["honey.50s"]);
            Assert.Equal("6", run["honey.full"]);
            Assert.Equal("$piece_beehive ( 6 / 6 )", run["hover"]);
            Assert.Equal("4", run["own.capacity"]);
        }

        /// <summary>With CraftFrom, a crop is planted for a seed in a chest nearby, paid through one request.</summary>
        [Fact]
        public void CraftFrom_pays_a_crop_planted_with_the_seed_in_a_chest()
        {
            ScenarioRun run = CompatModsTests.Host("craftfrom-plant", new[] { "CraftFrom" });
            Assert.Empty(CompatModsTests.Off(run));
            Assert.Equal(("True", "1", "0"), (run["carrot.placed"], run["carrot.plants"], run["carrot.chest"]));
            Assert.Equal("True", run["ghost.rebuilt"]);
            Assert.Equal("False", run["carrot.again"]);
            // A forage planted so is marked for its seed's refund at once.
            Assert.Equal(("True", "True", "0"), (run["raspberry.placed"], run["raspberry.paid_seed"], run["raspberry.chest"]));

            // Path of Valheiman's replant for the player is paid from the chest the same way.
            run = CompatModsTests.Host("craftfrom-plant", new[] { "CraftFrom", "PathOfValheiman" });
            Assert.Empty(CompatModsTests.Off(run));
            Assert.Equal(("1", "0"), (run["replant.saplings"], run["replant.chest"]));

            // Without CraftFrom the chest's seed plants nothing.
            run = CompatModsTests.Host("craftfrom-plant", Array.Empty<string>());
            Assert.Equal(("False", "1"), (run["carrot.placed"], run["carrot.chest"]));
        }

        /// <summary>The planting rules consult Cuisine: a soil-bound plant only on its soil, which frees it from the YAML's biomes.</summary>
        [Fact]
        public void Cuisine_soils_rule_planting_beside_the_growth_yamls_biomes()
        {
            ScenarioRun run = CuisineTests.CellHost("planting-rules");
            Assert.Equal("Meadows", run["biome"]);
            Assert.Equal(("True", "False"), (run["toadstool.spore"], run["toadstool.plain"]));
            Assert.Equal(("False", "True"), (run["carrot.spore"], run["carrot.spore.no_rule"]));
        }
    }
}
