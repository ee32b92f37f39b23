// 001_Groundwork with the ValheimCuisine stand-in. Plugins load once per process, so
// each run is a child host: a dedicated server, and a host or client with the stand-in's DLL and the
// CuisineDriver plugin in its <root>/plugins; the driver plays the scenario and prints "RESULT key=value"
// lines. Marker soils are what a client with Cuisine uses under a server without it; cell soils are
// what a server with Cuisine picks for this world's terrain.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public sealed class CuisineTests
    {
        /// <summary>The warnings 001 logs when it turns (part of) the Cuisine integration off.</summary>
        private static readonly string[] IntegrationOff =
        {
            "Cuisine soil cost overrides unavailable",
            "Cuisine grid and mass planting unavailable",
            "Soil depletion suspended while Cuisine soil cannot be identified",
            "Cuisine soil brush integration unavailable",
            "Keeping Cuisine soil protected",
            "Keeping Cuisine marker soils",
            "Cuisine soil visuals unavailable",
            "Could not remove Cuisine hook",
            "Invalid Cuisine cell data",
            "Cuisine cell overlay:",
            "Could not fit Cuisine soil texture",
            "keeping Cuisine's live cost",
            "groundwork.valheimcuisine.yml",
            "Could not deplete cultivated soil",
            "is not buildable",
        };

        /// <summary>A new child root with the Cuisine stand-in and the driver in its plugins folder, as asked.</summary>
        private static string NewRoot(bool cuisine, bool driver, params (string file, string text)[] configs)
        {
            string root = ChildHost.NewRoot("cuisine", (cuisine ? new[] { "ValheimCuisine" } : new string[0]).Concat(driver ? new[] { "CuisineDriver" } : new string[0]), configs);
            Directory.CreateDirectory(Path.Combine(root, "config", "Groundwork"));
            return root;
        }

        private static ChildHost Start(string role, string root, int port, string scenario = null, string player = null) =>
            ChildHost.Start(role, root, port, player, scenario != null ? new[] { ("CUISINE_SCENARIO", scenario) } : new (string, string)[0]);

        internal static IEnumerable<string> Off(IEnumerable<string> lines) => lines.Where(l => l.Contains("Warning") && IntegrationOff.Any(l.Contains));

        /// <summary>A dedicated server (without Cuisine) and a client with Cuisine and the driver: the client keeps marker soils.</summary>
        private static ScenarioRun MarkerClient(string scenario, params (string file, string text)[] serverConfigs)
        {
            string serverRoot = NewRoot(false, false, serverConfigs), clientRoot = NewRoot(true, true);
            try { return ServerAndClient(serverRoot, clientRoot, Game.FreePort(), scenario); }
            finally { ChildHost.Delete(serverRoot, clientRoot); }
        }

        /// <summary>A dedicated server and a client of it playing the scenario; neither turns the integration off.</summary>
        private static ScenarioRun ServerAndClient(string serverRoot, string clientRoot, int port, string scenario)
        {
            using ChildHost server = Start("server", serverRoot, port);
            Assert.True(server.WaitFor("Started as server", 30), string.Join("\n", server.Lines));
            using ChildHost client = Start("client", clientRoot, port, scenario, "Tiller");
            ScenarioRun run = client.Finish();
            Assert.Empty(Off(run.Lines.Concat(server.Lines)));
            return run;
        }

        /// <summary>A host (server and player in one) with Cuisine and the driver: the world picks cell soils.</summary>
        internal static ScenarioRun CellHost(string scenario)
        {
            ScenarioRun run = Host(true, scenario);
            Assert.Empty(Off(run.Lines));
            return run;
        }

        /// <summary>A host with the driver, and with Cuisine as asked, playing the scenario.</summary>
        private static ScenarioRun Host(bool cuisine, string scenario)
        {
            string root = NewRoot(cuisine, true);
            try
            {
                using ChildHost host = Start("host", root, Game.FreePort(), scenario, "Grower");
                return host.Finish();
            }
            finally { ChildHost.Delete(root); }
        }

        /// <summary>cuisine-soil-costs.</summary>
        [Fact]
        public void Server_writes_reads_and_syncs_soil_costs_and_world_end_restores_Cuisines_own()
        {
            string serverRoot = NewRoot(true, false), clientRoot = NewRoot(true, true);
            string file = Path.Combine(serverRoot, "config", "Groundwork", "groundwork.valheimcuisine.yml");
            int port = Game.FreePort();
            try
            {
                // Missing: the server writes it from the template and Cuisine's live costs.
                using (ChildHost first = Start("server", serverRoot, port))
                {
                    Assert.True(first.WaitFor("Started as server", 30), string.Join("\n", first.Lines));
                    for (int i = 0; i < 100 && !File.Exists(file); i++) System.Threading.Thread.Sleep(100);
                    Assert.Empty(Off(first.Lines));
                }
                string written = File.ReadAllText(file);
                Assert.StartsWith("# Cuisine soil pieces of the cultivator", written);
                Assert.Contains("  VC_Soil_Fertilized:\n    cost:\n      RottenMeat: 1\n    range: {enabled: true, min: 1, max: 8}", written);
                Assert.Contains("  VC_Soil_EitrFertilized:\n    cost:\n      Resin: 1\n      Coins: 10\n", written);

                // Edited, then read at the next start and synced to the client, which applies it.
                File.WriteAllText(file, written
                    .Replace("  VC_Soil_Fertilized:\n    cost:\n      RottenMeat: 1\n", "  VC_Soil_Fertilized:\n    cost:\n      Stone: 3\n")
                    .Replace("      Pukeberries: 2\n    range: {enabled: true, min: 1, max: 8}", "      Pukeberries: 2\n    range: {enabled: true, min: 2, max: 6}")
                    .Replace("      Resin: 2\n      Stone: 1\n    range: {enabled: true, min: 1, max: 8}", "      Resin: 2\n      Stone: 1\n    range: {enabled: false}"));
                ScenarioRun run = ServerAndClient(serverRoot, clientRoot, port, "costs");
                Assert.Equal("Stonex3", run["cost.fertilized"]);
                Assert.Equal("Woodx2+RottenMeatx1", run["cost.peat"]);
                Assert.Equal("Pukeberriesx2", run["cost.spore"]);
                // The brush: 3 m by default, 2 to 6 m; the cost follows the area (6 m is four times 3 m).
                Assert.Equal("3", run["spore.radius"]);
                Assert.Equal("6", run["spore.radius.widest"]);
                Assert.Equal("Pukeberriesx8", run["spore.cost.widest"]);
                Assert.Equal("2", run["spore.radius.narrowest"]);
                // Range disabled in the file: the brush stays at Cuisine's radius.
                Assert.Equal("3", run["golden.radius.widened"]);
                // World end: Cuisine's own costs again.
                Assert.Equal("RottenMeatx1", run["ended.cost.fertilized"]);
                Assert.Equal("Pukeberriesx2", run["ended.cost.spore"]);
            }
            finally { ChildHost.Delete(serverRoot, clientRoot); }
        }

        /// <summary>cuisine-brush.</summary>
        [Fact]
        public void Soil_marker_takes_the_centre_and_radius_of_the_stroke()
        {
            ScenarioRun run = MarkerClient("brush");
            Assert.Equal("False", run["cells.active"]);
            // No server file to reshape it: the brush stays at Cuisine's 3 m.
            Assert.Equal("3", run["brush.radius"]);
            Assert.Equal("1", run["markers"]);
            Assert.Equal("0.5,-8", run["marker.at"]);
            Assert.Equal("3", run["marker.radius"]);
            Assert.Equal("VC_Soil_Fertilized", run["soil.1"]);
            // Cultivated ground within the marker's radius is its soil; beyond it, plain.
            Assert.Equal("VC_Soil_Fertilized", run["soil.2.5"]);
            Assert.Equal("none", run["soil.3.5"]);
            Assert.Equal("1", run["markers.after"]);

            // A world whose terrain does not fit cell soils keeps markers (001 says so, once); there the
            // host's file lets the brush widen, and the marker follows the widened stroke.
            ScenarioRun wide = Host(true, "brush-wide");
            Assert.Equal(new[] { "[Warning:Groundwork] Keeping Cuisine marker soils for this world's terrain or cultivator prefabs." },
                Off(wide.Lines).ToArray());
            Assert.Equal("False", wide["cells.active"]);
            Assert.Equal("4", wide["brush.radius"]);
            Assert.Equal("1", wide["markers"]);
            Assert.Equal("4", wide["marker.radius"]);
            Assert.Equal("VC_Soil_Fertilized", wide["soil.3.5"]);
        }

        /// <summary>cuisine-soil-depletion.</summary>
        [Fact]
        public void Crop_maturing_on_soil_paints_it_spent_and_keeps_its_marker_until_retilled()
        {
            ScenarioRun run = MarkerClient("depletion", ("groundwork.cfg", "[Farming]\nDepleteSoilOnMaturity = On\n"));
            Assert.Equal("2", run["markers.placed"]);
            Assert.Equal("1", run["plant.soil"]);
            Assert.Equal("True", run["grown"]);
            // Spent soil: Cuisine's spent colour under the crop only.
            Assert.Equal("153,127,1", run["a.paint"]);
            Assert.NotEqual("153,127,1", run["a.paint.1"]);
            Assert.Equal("True", run["a.marker.kept"]);
            Assert.Equal("True", run["a.marker.retilled"]);
            Assert.Equal("VC_Soil_Fertilized", run["a.soil.retilled"]);
            // Live soil re-tilled plainly is gone, as in Cuisine.
            Assert.Equal("False", run["b.marker.retilled"]);
            Assert.Equal("none", run["b.soil.retilled"]);
        }

        /// <summary>cuisine-predicates; and without Cuisine, 001 stays quiet and answers as if all ground were plain.</summary>
        [Fact]
        public void Planting_predicates_answer_from_the_soil_and_stay_open_without_Cuisine()
        {
            ScenarioRun run = CellHost("predicates");
            Assert.Equal("True", run["installed"]);
            Assert.Equal("True", run["planting.available"]);
            Assert.Equal("True", run["owns.primordial"]);
            Assert.Equal("False", run["owns.cultivate"]);
            Assert.Equal("True", run["controlled.toadstool"]);
            Assert.Equal("False", run["controlled.carrot"]);
            Assert.Equal("True", run["accepts.toadstool.spore"]);
            Assert.Equal("False", run["accepts.toadstool.plain"]);
            Assert.Equal("True", run["accepts.carrot.plain"]);
            Assert.Equal("True", run["ignores.toadstool.spore"]);
            Assert.Equal("False", run["ignores.carrot.spore"]);
            Assert.Equal("False", run["ignores.toadstool.plain"]);
            Assert.Equal("5", run["plant.soil"]);

            ScenarioRun without = Host(false, "predicates");
            Assert.False(without.Lines.Any(l => l.Contains("Warning") && l.Contains("Cuisine")), string.Join("\n", without.Lines));
            Assert.Equal("False", without["installed"]);
            Assert.Equal("True", without["planting.available"]);
            Assert.Equal("False", without["owns.primordial"]);
            Assert.Equal("False", without["controlled.toadstool"]);
            Assert.Equal("True", without["accepts.toadstool.plain"]);
            Assert.Equal("False", without["ignores.toadstool.plain"]);
        }

        /// <summary>cuisine-cells.</summary>
        [Fact]
        public void Cell_soils_are_chosen_synced_stored_per_vertex_and_legacy_markers_imported_once()
        {
            string hostRoot = NewRoot(true, true), clientRoot = NewRoot(true, true);
            int port = Game.FreePort();
            try
            {
                using ChildHost host = Start("host", hostRoot, port, "cells", "Grower");
                Assert.True(host.WaitFor("RESULT waiting.for.client", 60), string.Join("\n", host.Lines));
                using ChildHost client = Start("client", clientRoot, port, "cells-client", "Visitor");
                ScenarioRun seen = client.Finish();
                ScenarioRun run = host.Finish();
                Assert.Empty(Off(run.Lines.Concat(seen.Lines)));
                Assert.Equal("True", run["cells.active"]);
                // Two saved markers (Primordial 2 m, Peat 1.5 m) became cells on one tile, once.
                Assert.Equal("1", run["imported.logs"]);
                Assert.Contains("Imported legacy Cuisine soil on 1 terrain tiles.", run.Lines.First(l => l.Contains("Imported legacy")));
                Assert.Equal("2/2", run["legacy.flagged"]);
                Assert.Contains("4", run["legacy.kinds"].Split(','));
                Assert.Contains("2", run["legacy.kinds"].Split(','));
                Assert.Equal("1", run["imported.logs.again"]);
                // A soil stroke leaves no marker: its kind is on the compiler's ZDO, per vertex within the stroke.
                Assert.Equal("0", run["markers.after.soil"]);
                Assert.Equal(new[] { "3" }, run["tile.kinds"].Split(',').Distinct());
                Assert.Equal("VC_Soil_GoldenLoam", run["soil.golden"]);
                // Widened to 6 m, the stroke's cultivated core (2 m, not 4 m) holds the soil.
                Assert.Equal("VC_Soil_GoldenLoam", run["soil.golden.2"]);
                Assert.Equal("none", run["soil.golden.4"]);
                // Plain cultivating (2 m) tills the soil it paints away and leaves the rest.
                Assert.Equal("none", run["soil.golden.tilled"]);
                Assert.Equal("none", run["soil.golden.1.tilled"]);
                Assert.Equal("VC_Soil_GoldenLoam", run["soil.golden.2.tilled"]);
                // The client gets the mode and reads the host's cells.
                Assert.Equal("True", seen["cells.active"]);
                Assert.Equal("VC_Soil_GoldenLoam", seen["soil.host.2"]);
                Assert.Equal("none", seen["soil.host.centre"]);
            }
            finally { ChildHost.Delete(hostRoot, clientRoot); }
        }

        /// <summary>cuisine-cell-overlay.</summary>
        [Fact]
        public void Cell_overlay_has_a_mesh_per_soil_kind_rebuilt_from_the_cells()
        {
            ScenarioRun run = CellHost("cell-overlay");
            Assert.Equal("2", run["layers"]);
            Assert.NotEqual("0", run["layer3.vertices"]);
            Assert.NotEqual("0", run["layer3.triangles"]);
            Assert.Equal("True", run["layer3.drawn"]);
            Assert.Equal("VC_Soil_Primordial overlay", run["layer4.material"]);
            Assert.Equal("True", run["layer3.fewer.after.path"]);
            Assert.Equal("0", run["layers.overlay.off"]);
        }

        /// <summary>cuisine-marker-overlay.</summary>
        [Fact]
        public void Marker_overlay_is_fitted_to_the_cultivated_terrain_and_refitted()
        {
            ScenarioRun run = MarkerClient("marker-overlay");
            Assert.Equal("True", run["overlay"]);
            Assert.Equal("VC_SoilDisc", run["overlay.mesh"]);
            // Cuisine's stock disc has 33 vertices; the fitted one follows the cultivated cells.
            Assert.NotEqual("33", run["overlay.vertices"]);
            Assert.True(float.Parse(run["overlay.max.reach"], System.Globalization.CultureInfo.InvariantCulture) <= 3.01f);
            Assert.Equal("True", run["overlay.fewer.after.path"]);
            Assert.Equal("True", run["marker.after.path"]);
        }
    }
}
