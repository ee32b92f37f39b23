// Test helper for tests/CuisineTests.cs: a plugin loaded in a child host (role host or client) beside
// the ValheimCuisine stand-in. Once the world, the local player and (as a client) the server are there,
// it plays one scenario, named by the CUISINE_SCENARIO environment variable, the way a player would
// (taking the cultivator, widening its brush, placing soils and crops), prints what it observes as
// "RESULT key=value" lines, then "SCENARIO DONE", then quits. Groundwork's internal systems and the
// stand-in's types are reached by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace CuisineDriver
{
    [BepInPlugin("tests.cuisinedriver", "Cuisine driver", "1.0.0")]
    [BepInDependency("groundwork", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("BrariTo.ValheimCuisine", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed partial class Driver : BaseUnityPlugin
    {
        private static readonly List<string> Logs = new List<string>();
        private static readonly int MarkerHash = "VC_SoilMarker".GetStableHashCode();
        private static readonly int TileKey = "Groundwork.CuisineCells.v1".GetStableHashCode();
        private static readonly int ImportedKey = "Groundwork.CuisineMarkerImported.v1".GetStableHashCode();
        private string scenario;
        private bool started;
        private int readyFrames;

        private void Awake()
        {
            scenario = Environment.GetEnvironmentVariable("CUISINE_SCENARIO") ?? "";
            BepInEx.Logging.ManualLogSource.Logged += (source, level, text) => { lock (Logs) Logs.Add(source + ": " + text); };
            // The world's save holds markers that Cuisine left before cell soils: they are there when the world loads.
            // A world whose terrain tiles are finer (0.5 m) than its zones: cell soils do not fit it.
            if (scenario == "brush-wide") GameContent.ZonePrefab.GetComponentInChildren<Heightmap>(true).m_scale = 0.5f;
            if (scenario == "cells")
                new Harmony("tests.cuisinedriver").Patch(AccessTools.DeclaredMethod(typeof(ZNet), nameof(ZNet.ServerLoadWorld)),
                    prefix: new HarmonyMethod(typeof(Driver), nameof(SavedLegacyMarkers)));
        }

        private static void SavedLegacyMarkers()
        {
            if (ZDOMan.instance == null || ZDOMan.instance.AllZDOs().Any(z => z.GetPrefab() == MarkerHash)) return;
            foreach ((Vector3 at, int soil, float radius, long time) in new[] { (new Vector3(-70f, 0f, 20f), 4, 2f, 100L), (new Vector3(-69f, 0f, 20f), 2, 1.5f, 200L) })
            {
                ZDO marker = ZDOMan.instance.CreateNewZDO(at, MarkerHash);
                marker.Persistent = true;
                marker.Set("VC_SoilIndex".GetStableHashCode(), soil);
                marker.Set("VC_SoilRadius".GetStableHashCode(), radius);
                marker.Set("VC_SoilTime".GetStableHashCode(), time);
            }
        }

        private void Update()
        {
            if (started || scenario.Length == 0) return;
            if (Player.m_localPlayer == null || ZNetScene.instance == null || ObjectDB.instance == null || ZNet.instance == null) return;
            if (!ZNet.instance.IsServer() && ZNet.instance.GetServerPeer() == null) return;
            if (Heightmap.FindHeightmap(Player.m_localPlayer.transform.position) == null) return;
            if (++readyFrames < 30) return;
            started = true;
            StartCoroutine(Run());
        }

        private IEnumerator Run()
        {
            IEnumerator steps = scenario switch
            {
                "costs" => Costs(),
                "brush" => Brush(),
                "brush-wide" => BrushWide(),
                "depletion" => Depletion(),
                "predicates" => Predicates(),
                "cells" => Cells(),
                "cells-client" => CellsClient(),
                "cell-overlay" => CellOverlay(),
                "marker-overlay" => MarkerOverlay(),
                "planting-rules" => PlantingRules(),
                _ => Idle(),
            };
            while (true)
            {
                bool more;
                try { more = steps.MoveNext(); }
                catch (Exception error) { Report("error", error.GetBaseException().GetType().Name + ": " + error.GetBaseException().Message + " " + error.GetBaseException().StackTrace?.Split('\n').FirstOrDefault()); break; }
                if (!more) break;
                yield return steps.Current;
            }
            System.Console.WriteLine("SCENARIO DONE");
            Application.Quit();
        }

        private static IEnumerator Idle() { yield break; }

        // ---- helpers ----

        private static void Report(string key, object value) =>
            System.Console.WriteLine("RESULT " + key + "=" + Convert.ToString(value, CultureInfo.InvariantCulture));

        private static Type Gw(string name) =>
            Chainloader.PluginInfos.TryGetValue("groundwork", out PluginInfo info) ? info.Instance.GetType().Assembly.GetType("Groundwork." + name) : null;

        private static Type Vc(string name) =>
            Chainloader.PluginInfos.TryGetValue("BrariTo.ValheimCuisine", out PluginInfo info) ? info.Instance.GetType().Assembly.GetType("ValheimCuisine." + name) : null;

        private static object Call(Type type, string method, params object[] args) =>
            AccessTools.Method(type, method, args.Select(a => a.GetType()).ToArray()).Invoke(null, args);

        private static object Get(Type type, string member) =>
            AccessTools.Property(type, member) is { } p ? p.GetValue(null) : AccessTools.Field(type, member).GetValue(null);

        private static Player Me => Player.m_localPlayer;

        private static PieceTable Table(string tool) =>
            ObjectDB.instance.GetItemPrefab(tool).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

        private static Piece PieceOf(string tool, string piece) =>
            Table(tool).m_pieces.First(p => p != null && p.name == piece).GetComponent<Piece>();

        private static string CostOf(Piece piece) =>
            string.Join("+", piece.m_resources.Select(r => r.m_resItem.name + "x" + r.m_amount));

        private static void Bag(string item, int amount) =>
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), amount);

        private static IEnumerator Equip(string tool)
        {
            ItemDrop.ItemData Held() => Me.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == tool);
            if (Held() == null) Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(tool), 1);
            Me.EquipItem(Held());
            yield return null;
        }

        private static IEnumerator Select(string tool, string piece)
        {
            if (Me.GetBuildTool() != Table(tool)) yield return Equip(tool);
            Me.SetSelectedPiece(Table(tool).m_pieces.FindIndex(p => p != null && p.name == piece));
            yield return null;
        }

        /// <summary>Stands the player 2 m short of the point, facing it, so the placement point is the point.</summary>
        private static IEnumerator StandBefore(Vector3 point)
        {
            Me.transform.rotation = Quaternion.identity;
            Me.transform.position = point - Me.transform.forward * Me.m_placeDistance;
            yield return null;
            yield return null;
        }

        private static IEnumerator Tap(KeyCode key, int times = 1)
        {
            for (int i = 0; i < times; i++)
            {
                Input.Tap(key);
                yield return null;
                yield return null;
            }
        }

        private static IEnumerator Place(Vector3 point)
        {
            yield return StandBefore(point);
            yield return Tap(KeyCode.Mouse0);
            for (int i = 0; i < 5; i++) yield return null;
        }

        private static IEnumerator Frames(int count) { for (int i = 0; i < count; i++) yield return null; }

        private static IEnumerator Until(Func<bool> done, float seconds)
        {
            float end = Time.time + seconds;
            while (!done() && Time.time < end) yield return null;
        }

        private static List<ZDO> Markers() => ZDOMan.instance.AllZDOs().Where(z => z.GetPrefab() == MarkerHash).ToList();

        private static ZDO MarkerNear(Vector3 at) =>
            Markers().Where(z => Vector3.Distance(z.GetPosition(), at) < 0.01f).OrderByDescending(z => z.GetLong("VC_SoilTime".GetStableHashCode())).FirstOrDefault();

        private static string Soil(Vector3 at) => (Call(Vc("CultivatorSoils"), "SoilAt", at) is { } soil ? AccessTools.Field(soil.GetType(), "PrefabName").GetValue(soil) as string : null) ?? "none";

        private static string Paint(Vector3 at)
        {
            Color32 c = Heightmap.FindHeightmap(at).GetPaintMask(at);
            return c.r + "," + c.g + "," + c.b;
        }

        private static bool Cultivated(Vector3 at) => Heightmap.FindHeightmap(at).IsCultivated(at);

        private static int CountLogs(string text) { lock (Logs) return Logs.Count(l => l.Contains(text)); }

        /// <summary>cuisine-brush's stroke: the Fertilized soil, its brush widened twice (reported), placed at the point.
        /// Its steps are yielded by the scenario itself, so that an error in them is reported as the scenario's.</summary>
        private static IEnumerable<object> FertilizedStroke(Vector3 a)
        {
            Report("cells.active", Get(Gw("CuisineCells"), "Active"));
            Bag("RottenMeat", 10);
            yield return Select("Cultivator", "VC_Soil_Fertilized");
            Piece fertilized = PieceOf("Cultivator", "VC_Soil_Fertilized");
            yield return Tap(KeyCode.KeypadPlus, 2);
            Report("brush.radius", Call(Gw("TerrainToolRangeSystem"), "CurrentRadius", fertilized));
            yield return Place(a);
        }

        // ---- scenarios ----

        /// <summary>cuisine-soil-costs, as a client: the server's file rules the soil costs and brush ranges until the world ends.</summary>
        private static IEnumerator Costs()
        {
            Piece fertilized = PieceOf("Cultivator", "VC_Soil_Fertilized"), spore = PieceOf("Cultivator", "VC_Soil_SporeInfused");
            yield return Until(() => CostOf(fertilized) == "Stonex3", 15f);
            Report("cost.fertilized", CostOf(fertilized));
            Report("cost.peat", CostOf(PieceOf("Cultivator", "VC_Soil_PeatEnriched")));
            Report("cost.spore", CostOf(spore));
            Report("cost.golden", CostOf(PieceOf("Cultivator", "VC_Soil_GoldenLoam")));
            Type range = Gw("TerrainToolRangeSystem");
            yield return Select("Cultivator", "VC_Soil_SporeInfused");
            Report("spore.radius", Call(range, "CurrentRadius", spore));
            yield return Tap(KeyCode.KeypadPlus, 8);
            Report("spore.radius.widest", Call(range, "CurrentRadius", spore));
            Report("spore.cost.widest", CostOf(spore));
            yield return Tap(KeyCode.KeypadMinus, 10);
            Report("spore.radius.narrowest", Call(range, "CurrentRadius", spore));
            yield return Select("Cultivator", "VC_Soil_GoldenLoam");
            Piece golden = PieceOf("Cultivator", "VC_Soil_GoldenLoam");
            yield return Tap(KeyCode.KeypadPlus, 2);
            Report("golden.radius.widened", Call(range, "CurrentRadius", golden));
            // The world ends: Cuisine's own costs come back.
            GameStart.Stop();
            yield return null;
            Report("ended.cost.fertilized", CostOf(fertilized));
            Report("ended.cost.spore", CostOf(spore));
        }

        /// <summary>cuisine-brush, marker soils: the marker takes the centre and radius of the stroke actually made.</summary>
        private static IEnumerator Brush()
        {
            // Without a server file the brush cannot be reshaped: the keys leave it at Cuisine's radius.
            Vector3 a = new Vector3(0.5f, 0f, -8f);
            foreach (object step in FertilizedStroke(a)) yield return step;
            List<ZDO> markers = Markers();
            Report("markers", markers.Count);
            Report("marker.at", markers.Count == 1 ? markers[0].GetPosition().x.ToString("0.##", CultureInfo.InvariantCulture) + "," + markers[0].GetPosition().z.ToString("0.##", CultureInfo.InvariantCulture) : "-");
            Report("marker.radius", markers.Count == 1 ? markers[0].GetFloat("VC_SoilRadius".GetStableHashCode()) : -1f);
            Report("soil.1", Soil(a + new Vector3(1f, 0f, 0f)));
            // Plain cultivating out to the rim and beyond it: the marker's cover decides where the soil is.
            yield return Select("Cultivator", "cultivate");
            yield return Place(a + new Vector3(2.5f, 0f, 0f));
            yield return Place(a + new Vector3(3.5f, 0f, 0f));
            Report("soil.2.5", Soil(a + new Vector3(2.5f, 0f, 0f)));
            Report("soil.3.5", Soil(a + new Vector3(3.5f, 0f, 0f)));
            Report("markers.after", Markers().Count);
        }

        /// <summary>cuisine-brush, in a world that keeps marker soils, on the host whose file allows reshaping: a widened stroke.</summary>
        private static IEnumerator BrushWide()
        {
            Vector3 a = new Vector3(0.5f, 0f, -8f);
            foreach (object step in FertilizedStroke(a)) yield return step;
            List<ZDO> markers = Markers();
            Report("markers", markers.Count);
            Report("marker.radius", markers.Count == 1 ? markers[0].GetFloat("VC_SoilRadius".GetStableHashCode()) : -1f);
            yield return Select("Cultivator", "cultivate");
            yield return Place(a + new Vector3(3.5f, 0f, 0f));
            Report("soil.3.5", Soil(a + new Vector3(3.5f, 0f, 0f)));
        }

        /// <summary>cuisine-soil-depletion, marker soils: a crop maturing on soil paints it spent and keeps its marker; re-tilling restores it.</summary>
        private static IEnumerator Depletion()
        {
            Bag("RottenMeat", 10);
            Bag("CarrotSeeds", 5);
            Vector3 a = new Vector3(0f, 0f, -8f), b = new Vector3(12f, 0f, -8f);
            yield return Select("Cultivator", "VC_Soil_Fertilized");
            yield return Place(a);
            yield return Place(b);
            Report("markers.placed", Markers().Count);
            yield return Select("Cultivator", "sapling_carrot");
            yield return Place(a);
            Plant plant = UnityEngine.Object.FindObjectsOfType<Plant>().FirstOrDefault(p => Vector3.Distance(p.transform.position, a) < 0.01f && p.GetComponent<ZNetView>().GetZDO() != null);
            Report("plant", plant != null);
            if (plant == null) yield break;
            Report("plant.soil", plant.GetComponent<ZNetView>().GetZDO().GetInt("VC_SoilIndex".GetStableHashCode()));
            // The crop's time has come (the world is younger than its grow time, so the grow time is cut): it grows on its next check.
            plant.m_growTime = plant.m_growTimeMax = 1f;
            yield return Until(() => !plant, 15f);
            Report("grown", !plant);
            yield return Until(() => !Cultivated(a), 5f);
            Report("a.paint", Paint(a));
            Report("a.paint.1", Paint(a + new Vector3(1f, 0f, 0f)));
            // Three of Cuisine's checks go by with the centre not cultivated.
            yield return Until(() => false, 17f);
            Report("a.marker.kept", MarkerNear(a) != null);
            // Plain cultivating over the spent soil brings it back under the same marker.
            yield return Select("Cultivator", "cultivate");
            yield return Place(a);
            Report("a.marker.retilled", MarkerNear(a) != null);
            Report("a.soil.retilled", Soil(a));
            // Plain cultivating over live soil tills it away, as Cuisine does.
            yield return Place(b);
            Report("b.marker.retilled", MarkerNear(b) != null);
            Report("b.soil.retilled", Soil(b));
        }

        /// <summary>cuisine-predicates: planting answers from the soil under a point.</summary>
        private static IEnumerator Predicates()
        {
            Type compat = Gw("ValheimCuisineCompat");
            Vector3 spore = new Vector3(0f, 0f, -8f), plain = new Vector3(12f, 0f, -8f);
            Report("installed", Get(compat, "Installed"));
            Report("planting.available", Get(compat, "PlantingAvailable"));
            Report("owns.primordial", Call(compat, "OwnsSoil", "VC_Soil_Primordial"));
            Report("owns.cultivate", Call(compat, "OwnsSoil", "cultivate"));
            Report("controlled.toadstool", Call(compat, "HasSoilControlledBiomes", "VC_Sapling_Toadstool"));
            Report("controlled.carrot", Call(compat, "HasSoilControlledBiomes", "sapling_carrot"));
            if (Vc("CultivatorSoils") == null)
            {
                Report("accepts.toadstool.plain", Call(compat, "Accepts", plain, "VC_Sapling_Toadstool"));
                Report("ignores.toadstool.plain", Call(compat, "IgnoresBiome", plain, "VC_Sapling_Toadstool"));
                yield break;
            }
            Bag("Pukeberries", 10);
            Bag("CarrotSeeds", 5);
            yield return Select("Cultivator", "VC_Soil_SporeInfused");
            yield return Place(spore);
            Report("accepts.toadstool.spore", Call(compat, "Accepts", spore, "VC_Sapling_Toadstool"));
            Report("accepts.toadstool.plain", Call(compat, "Accepts", plain, "VC_Sapling_Toadstool"));
            Report("accepts.carrot.plain", Call(compat, "Accepts", plain, "sapling_carrot"));
            Report("ignores.toadstool.spore", Call(compat, "IgnoresBiome", spore, "VC_Sapling_Toadstool"));
            Report("ignores.carrot.spore", Call(compat, "IgnoresBiome", spore, "sapling_carrot"));
            Report("ignores.toadstool.plain", Call(compat, "IgnoresBiome", plain, "VC_Sapling_Toadstool"));
            // A crop planted on the soil records it.
            yield return Select("Cultivator", "sapling_carrot");
            yield return Place(spore + new Vector3(1f, 0f, 0f));
            Plant plant = UnityEngine.Object.FindObjectsOfType<Plant>().FirstOrDefault(p => Vector3.Distance(p.transform.position, spore + new Vector3(1f, 0f, 0f)) < 0.01f && p.GetComponent<ZNetView>().GetZDO() != null);
            Report("plant.soil", plant?.GetComponent<ZNetView>().GetZDO().GetInt("VC_SoilIndex".GetStableHashCode()));
        }

        /// <summary>cuisine-cells, on the host: the mode, soil per vertex on the compiler's ZDO, the legacy import.</summary>
        private static IEnumerator Cells()
        {
            Report("cells.active", Get(Gw("CuisineCells"), "Active"));
            Report("imported.logs", CountLogs("Imported legacy Cuisine soil on"));
            List<ZDO> legacy = Markers();
            Report("legacy.flagged", legacy.Count(m => m.GetBool(ImportedKey)) + "/" + legacy.Count);
            ZDO legacyTile = ZDOMan.instance.AllZDOs().FirstOrDefault(z => z.GetByteArray(TileKey) is { } p && p.Length > 2 && z.GetSector().x == -1 && z.GetSector().y == 0);
            Report("legacy.kinds", legacyTile == null ? "none" : string.Join(",", Kinds(legacyTile.GetByteArray(TileKey))));
            // Loading the world again imports nothing more.
            ZNet.instance.ServerLoadWorld();
            Report("imported.logs.again", CountLogs("Imported legacy Cuisine soil on"));

            Bag("Resin", 10);
            Bag("Stone", 10);
            Vector3 golden = new Vector3(0f, 0f, -8f);
            yield return Select("Cultivator", "VC_Soil_GoldenLoam");
            yield return Tap(KeyCode.KeypadPlus, 6);
            yield return Place(golden);
            Report("markers.after.soil", Markers().Count - legacy.Count);
            TerrainComp compiler = TerrainComp.FindTerrainCompiler(golden);
            byte[] packet = compiler.GetComponent<ZNetView>().GetZDO().GetByteArray(TileKey);
            Report("tile.kinds", packet == null ? "none" : string.Join(",", Kinds(packet)));
            Report("soil.golden", Soil(golden));
            Report("soil.golden.2", Soil(golden + new Vector3(2f, 0f, 0f)));
            Report("soil.golden.4", Soil(golden + new Vector3(4f, 0f, 0f)));
            // Plain cultivating tills the centre's soil away.
            yield return Select("Cultivator", "cultivate");
            yield return Place(golden);
            Report("soil.golden.tilled", Soil(golden));
            Report("soil.golden.1.tilled", Soil(golden + new Vector3(1f, 0f, 0f)));
            Report("soil.golden.2.tilled", Soil(golden + new Vector3(2f, 0f, 0f)));
            // A client joins and reads the same cells; the host stays until it has left.
            Report("waiting.for.client", true);
            yield return Until(() => ZNet.instance.GetPeers().Count > 0, 30f);
            yield return Until(() => ZNet.instance.GetPeers().Count == 0, 40f);
        }

        private static IEnumerable<int> Kinds(byte[] packet)
        {
            for (int i = 2; i + 4 < packet.Length; i += 5) yield return packet[i + 4];
        }

        /// <summary>cuisine-cells, as a client of the host: the synced mode and the host's cells.</summary>
        private static IEnumerator CellsClient()
        {
            yield return Until(() => (bool)Get(Gw("CuisineCells"), "Active"), 10f);
            Report("cells.active", Get(Gw("CuisineCells"), "Active"));
            Vector3 at = new Vector3(2f, 0f, -8f);
            yield return StandBefore(at);
            yield return Until(() => Soil(at) != "none", 20f);
            Report("soil.host.2", Soil(at));
            Report("soil.host.centre", Soil(new Vector3(0f, 0f, -8f)));
        }

        /// <summary>cuisine-cell-overlay, on the host: one overlay mesh per soil kind per heightmap, rebuilt when the terrain changes.</summary>
        private static IEnumerator CellOverlay()
        {
            Bag("Resin", 10);
            Bag("Stone", 20);
            Vector3 golden = new Vector3(0f, 0f, -8f), primordial = new Vector3(5f, 0f, -8f);
            yield return Select("Cultivator", "VC_Soil_GoldenLoam");
            yield return Place(golden);
            yield return Select("Cultivator", "VC_Soil_Primordial");
            yield return Place(primordial);
            yield return Frames(10);
            Heightmap map = Heightmap.FindHeightmap(golden);
            Report("layers", Layers(map).Count);
            MeshFilter layer3 = Layers(map).FirstOrDefault(f => f.gameObject.name == "Groundwork Cuisine soil 3");
            Report("layer3.vertices", layer3?.sharedMesh.vertices.Length);
            Report("layer3.triangles", layer3?.sharedMesh.triangles.Length);
            Report("layer3.drawn", layer3?.GetComponent<MeshRenderer>().enabled);
            Report("layer4.material", Layers(map).FirstOrDefault(f => f.gameObject.name == "Groundwork Cuisine soil 4")?.GetComponent<MeshRenderer>().sharedMaterial?.name);
            int before = layer3?.sharedMesh.triangles.Length ?? 0;
            // A dirt path across the golden soil: its cells stop showing soil.
            yield return Select("Hoe", "path");
            yield return Place(golden + new Vector3(-1.5f, 0f, 0f));
            yield return Frames(10);
            layer3 = Layers(map).FirstOrDefault(f => f.gameObject.name == "Groundwork Cuisine soil 3");
            Report("layer3.fewer.after.path", layer3 != null && layer3.sharedMesh.triangles.Length < before);
            // Turning Cuisine's overlay off clears the layers.
            Chainloader.PluginInfos["BrariTo.ValheimCuisine"].Instance.Config.Bind("Visuals", "ShowOverlay", true, "").Value = false;
            yield return Frames(10);
            Report("layers.overlay.off", Layers(map).Count);
        }

        private static List<MeshFilter> Layers(Heightmap map) =>
            map.GetComponentsInChildren<MeshFilter>(true).Where(f => f.gameObject.name.StartsWith("Groundwork Cuisine soil ")).ToList();

        /// <summary>cuisine-marker-overlay, marker soils: the disc is fitted to the cultivated terrain and refitted when it changes.</summary>
        private static IEnumerator MarkerOverlay()
        {
            Bag("RottenMeat", 10);
            Vector3 a = new Vector3(0f, 0f, -8f);
            yield return Select("Cultivator", "VC_Soil_Fertilized");
            yield return Place(a);
            yield return Frames(10);
            MeshFilter disc = Overlay(a);
            Report("overlay", disc != null);
            Report("overlay.mesh", disc?.sharedMesh.name);
            Report("overlay.vertices", disc?.sharedMesh.vertices.Length);
            Report("overlay.max.reach", disc == null ? 0f : disc.sharedMesh.vertices.Max(v => new Vector2(v.x, v.z).magnitude));
            int before = disc?.sharedMesh.triangles.Length ?? 0;
            // A dirt path across the soil's edge: the overlay follows the terrain that is still cultivated.
            yield return Select("Hoe", "path");
            yield return Place(a + new Vector3(-1.5f, 0f, 0f));
            yield return Frames(15);
            disc = Overlay(a);
            Report("overlay.fewer.after.path", disc != null && disc.sharedMesh.triangles.Length < before);
            Report("marker.after.path", MarkerNear(a) != null);
        }

        private static MeshFilter Overlay(Vector3 at)
        {
            ZDO marker = MarkerNear(at);
            GameObject go = marker == null ? null : ZNetScene.instance.FindInstance(marker.m_uid);
            return go == null ? null : go.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(f => f.gameObject.name == "VC_SoilOverlay");
        }
    }
}
