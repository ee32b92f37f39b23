// Test helper for tests/CompatModsTests.cs: a plugin loaded in a child host (role host) beside a mod
// stand-in. Once the world and the local player exist it plays one scenario, named by the
// COMPAT_SCENARIO environment variable, the way a player would (placing, picking, containers near the
// player), and prints what it observes as "RESULT key=value" lines, then "SCENARIO DONE", then quits.
// Groundwork's internal systems are reached by reflection, as the tests reach them in-process.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CompatDriver
{
    [BepInPlugin("tests.compatdriver", "Compat driver", "1.0.0")]
    [BepInDependency("groundwork", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed partial class Driver : BaseUnityPlugin
    {
        /// <summary>
        /// Every BepInEx log line seen since Awake, stored as "source: text"; the handler and
        /// CountLogs both touch it only under lock(logs).
        /// </summary>
        private readonly List<string> logs = new List<string>();
        /// <summary>
        /// Set once, so the scenario coroutine is started a single time per run.
        /// </summary>
        private bool started;
        /// <summary>
        /// Counts only the Update calls that found the player, ZNetScene and ObjectDB present; it
        /// is never reset.
        /// </summary>
        private int readyFrames;

        /// <summary>
        /// Subscribes before any scenario runs, so the lines other mods log (such as Path of
        /// Valheiman's "Bonus drop" lines) can be counted later by CountLogs.
        /// </summary>
        private void Awake()
        {
            BepInEx.Logging.ManualLogSource.Logged += (source, level, text) => { lock (logs) logs.Add(source + ": " + text); };
        }

        /// <summary>
        /// Polls every frame: with all three game singletons present, the 1st ready frame makes
        /// readyFrames 1 and the 30th makes it 30 and starts the run. A missing COMPAT_SCENARIO
        /// becomes "", which selects Idle, so the host prints SCENARIO DONE and quits at once.
        /// </summary>
        private void Update()
        {
            if (started) return;
            if (Player.m_localPlayer == null || ZNetScene.instance == null || ObjectDB.instance == null) return;
            if (++readyFrames < 30) return;
            started = true;
            StartCoroutine(Run(Environment.GetEnvironmentVariable("COMPAT_SCENARIO") ?? ""));
        }

        /// <summary>
        /// Unknown scenario names fall to Idle. The inner enumerator is stepped by hand because C#
        /// allows no yield return inside a try with a catch; only MoveNext sits in the try.
        /// </summary>
        private IEnumerator Run(string scenario)
        {
            IEnumerator steps = scenario switch
            {
                "plantations-seed" => PlantationsSeed(),
                "craftfrom-planting" => CraftFromPlanting(),
                "terrain-cost" => TerrainCost(),
                "pov" => PathOfValheiman(),
                "terrain-alt" => TerrainAlternatives(),
                "pov-regrowth" => WildRegrowth(),
                "pov-hives" => HiveRates(),
                "craftfrom-plant" => PlantFromChest(),
                _ => Idle(),
            };
            // Each value the scenario yields (null, meaning one frame) is handed on to Unity. An
            // exception reports "RESULT error=Type: message" of the innermost exception, which
            // unwraps the TargetInvocationException that reflective calls add. Either way the loop
            // ends with SCENARIO DONE and Application.Quit.
            while (true)
            {
                bool more;
                try { more = steps.MoveNext(); }
                catch (Exception error)
                {
                    System.Console.WriteLine(error.GetBaseException());
                    Report("error", error.GetBaseException().GetType().Name + ": " + error.GetBaseException().Message);
                    break;
                }
                if (!more) break;
                yield return steps.Current;
            }
            System.Console.WriteLine("SCENARIO DONE");
            Application.Quit();
        }

        /// <summary>
        /// An empty scenario: MoveNext is false on the first step.
        /// </summary>
        private static IEnumerator Idle() { yield break; }

        // ---- helpers ----

        private static void Report(string key, object value) =>
            System.Console.WriteLine("RESULT " + key + "=" + Convert.ToString(value, CultureInfo.InvariantCulture));

        /// <summary>
        /// Looks up "Groundwork."+name in the assembly of the plugin registered as "groundwork";
        /// the dependency is soft, so this is null when that plugin is not loaded and scenarios
        /// guard on it.
        /// </summary>
        private static Type Groundwork(string name) =>
            Chainloader.PluginInfos.TryGetValue("groundwork", out PluginInfo info) ? info.Instance.GetType().Assembly.GetType("Groundwork." + name) : null;

        /// <summary>
        /// Invokes a static method by name with the args as given; exceptions arrive wrapped in
        /// TargetInvocationException, which CraftFromPlanting relies on.
        /// </summary>
        private static object Call(Type type, string method, params object[] args) =>
            AccessTools.Method(type, method).Invoke(null, args);

        /// <summary>
        /// Reads a static property by name, whatever its visibility.
        /// </summary>
        private static object Get(Type type, string property) => AccessTools.Property(type, property).GetValue(null);

        /// <summary>
        /// Like Groundwork, but for any plugin GUID and a type name passed exactly as written.
        /// </summary>
        private static Type ModType(string guid, string name) =>
            Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) ? info.Instance.GetType().Assembly.GetType(name) : null;

        /// <summary>
        /// Bind with a section and key the mod already bound returns that existing entry, so the
        /// default passed is ignored. The value is therefore assigned explicitly, which raises the
        /// mod's SettingChanged when it differs. A GUID that is not loaded throws
        /// KeyNotFoundException, which Run reports as an error.
        /// </summary>
        private static ConfigEntry<T> Setting<T>(string guid, string section, string key, T value)
        {
            ConfigEntry<T> entry = Chainloader.PluginInfos[guid].Instance.Config.Bind(section, key, value, "");
            entry.Value = value;
            return entry;
        }

        /// <summary>
        /// The build pieces a tool item offers, taken from the item prefab's shared data.
        /// </summary>
        private static PieceTable Table(string tool) =>
            ObjectDB.instance.GetItemPrefab(tool).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

        /// <summary>
        /// Gives "absent" when no piece of that prefab name is in the table. Otherwise it joins the
        /// resources in their order as name x amount, so Stone 2 and Wood 1 read "Stonex2+Woodx1".
        /// </summary>
        private static string CostOf(PieceTable table, string piece)
        {
            GameObject go = table.m_pieces.FirstOrDefault(p => p != null && p.name == piece);
            if (go == null) return "absent";
            return string.Join("+", go.GetComponent<Piece>().m_resources.Select(r => r.m_resItem.name + "x" + r.m_amount));
        }

        private static ItemDrop Item(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>();

        /// <summary>
        /// A bare GameObject with only a Container, not an instance of the chest prefab. Its name
        /// is what AzuCraftyBoxes' "piece_chest_wood:Stone" exclusion in TerrainCost matches. With
        /// amount 0 it stays empty.
        /// </summary>
        private static Container Chest(Vector3 at, string item, int amount)
        {
            GameObject go = new GameObject("piece_chest_wood");
            go.transform.position = at;
            Container chest = go.AddComponent<Container>();
            if (amount > 0) chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), amount);
            return chest;
        }

        /// <summary>
        /// Sets the bag's count of an item to exactly amount: every unit is removed by shared name,
        /// then amount is added. Holding 7 Stone, Bag("Stone", 2) removes 7 and adds 2; amount 0
        /// just empties it.
        /// </summary>
        private static void Bag(string item, int amount)
        {
            Inventory bag = Player.m_localPlayer.GetInventory();
            string name = Item(item).m_itemData.m_shared.m_name;
            bag.RemoveItem(name, bag.CountItems(name, -1, true), -1);
            if (amount > 0) bag.AddItem(ObjectDB.instance.GetItemPrefab(item), amount);
        }

        /// <summary>
        /// Scenarios take this count before and after an action, so the difference is the number of
        /// matching lines logged in between.
        /// </summary>
        private int CountLogs(string text) { lock (logs) return logs.Count(l => l.Contains(text)); }

        /// <summary>
        /// Instantiates the ZNetScene prefab unrotated at the point and returns its component of
        /// type T.
        /// </summary>
        private static T Spawn<T>(string prefab, Vector3 at) where T : Component =>
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<T>();

        // ---- scenarios ----

        /// <summary>plantations-seed: the cultivator's forage pieces cost Groundwork's seed or Plantations' one.</summary>
        private static IEnumerator PlantationsSeed()
        {
            // Baseline costs are reported first; without Plantations loaded they are the only
            // results.
            PieceTable cultivator = Table("Cultivator");
            Report("raspberry.cost", CostOf(cultivator, "Pickable_Raspberry"));
            Report("blueberry.cost", CostOf(cultivator, "Pickable_Blueberry"));
            if (!Chainloader.PluginInfos.ContainsKey("radamanto.Plantations")) yield break;
            Setting("radamanto.Plantations", "Seeds", "RaspberryVanillaSeedDrop", true);
            // One frame lets the mods react to the setting change before the costs are read again.
            yield return null;
            Report("raspberry.cost.on", CostOf(cultivator, "Pickable_Raspberry"));
            Report("blueberry.cost.on", CostOf(cultivator, "Pickable_Blueberry"));
            Type compat = Groundwork("PlantationsSeedCompat");
            // The null slot receives TryGetVanillaSetting's out value; only the bool it returns is
            // reported.
            object[] args = { "PL_SeedlingRaspberry", null };
            Report("seedling.vanilla", AccessTools.Method(compat, "TryGetVanillaSetting").Invoke(null, args));
            Report("registered.raspberry", Call(compat, "RegisteredSeed", "Pickable_Raspberry"));
            Setting("radamanto.Plantations", "Seeds", "RaspberryVanillaSeedDrop", false);
            yield return null;
            Report("raspberry.cost.off", CostOf(cultivator, "Pickable_Raspberry"));
        }

        /// <summary>craftfrom-planting: counts and charges through CraftFrom's API; the two transpilers take.</summary>
        private static IEnumerator CraftFromPlanting()
        {
            Player player = Player.m_localPlayer;
            // The two-parameter overload is named explicitly, because HaveRequirements is
            // overloaded.
            MethodInfo have = AccessTools.DeclaredMethod(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) });
            MethodInfo place = AccessTools.DeclaredMethod(typeof(Player), nameof(Player.PlacePiece));
            // GetPatchInfo is null for a method nobody patched; ?. then yields null, and == true
            // turns that into false.
            Report("transpiler.have", Harmony.GetPatchInfo(have)?.Transpilers.Any(p => p.owner == "groundwork") == true);
            Report("transpiler.place", Harmony.GetPatchInfo(place)?.Transpilers.Any(p => p.owner == "groundwork") == true);
            Type compat = Groundwork("CraftFromCompatSystem");
            Report("active", Get(compat, "IsActive"));
            Piece sapling = ZNetScene.instance.GetPrefab("sapling_carrot").GetComponent<Piece>();
            // The bag holds 1 seed and the chest 3 m to the right holds 4, so the bag and the
            // chest together hold 5.
            Bag("CarrotSeeds", 1);
            Container chest = Chest(player.transform.position + Vector3.right * 3f, "CarrotSeeds", 4);
            // The same query is made with 10 and then 2 as its third argument, so the two results
            // can be compared.
            Report("available", Call(compat, "Available", player, sapling, 10));
            Report("available.max", Call(compat, "Available", player, sapling, 2));
            Report("have.bag", player.HaveRequirements(sapling, Player.RequirementMode.CanBuild));
            // When the compat system is inactive, the only check is that Request throws
            // InvalidOperationException, which is unwrapped from the reflective call; then the
            // scenario ends.
            if (!(bool)Get(compat, "IsActive"))
            {
                // Without the contract a material request is refused outright.
                try
                {
                    Call(compat, "Request", player, sapling, 1, (Func<bool>)(() => true), (Action<int, Action>)((units, commit) => commit()),
                        (Action<int>)(units => { }), (Action<int, string>)((units, error) => { }));
                    Report("request.refused", false);
                }
                catch (TargetInvocationException error) { Report("request.refused", error.InnerException is InvalidOperationException); }
                yield break;
            }
            // -1 marks a completion callback that never ran, as distinct from one that reported 0
            // units.
            int placed = 0, completedUnits = -1;
            // Places one sapling per unit, 2 m apart starting 2 m ahead (2, 4, 6 m for 3 units).
            // It counts only placements that succeed, then calls commit whatever their outcome.
            Action<int, Action> apply = (units, commit) =>
            {
                for (int i = 0; i < units; i++)
                    if (player.PlacePiece(sapling, player.transform.position + Vector3.forward * (2f + 2f * i), Quaternion.identity, false, true)) placed++;
                commit();
            };
            // The arguments are, in order: player, piece, unit count, validation check, apply,
            // rollback callback and completion callback. Rollback is reported directly; the
            // completion only stores its unit count.
            var request = (IDisposable)Call(compat, "Request", player, sapling, 3, (Func<bool>)(() => true), apply,
                (Action<int>)(units => Report("rollback", units)), (Action<int, string>)((units, error) => completedUnits = units));
            // The counts below are read only after Dispose has run.
            request.Dispose();
            Report("request.placed", placed);
            Report("request.completed", completedUnits);
            Report("bag.after", player.GetInventory().CountItems(Item("CarrotSeeds").m_itemData.m_shared.m_name, -1, true));
            Report("chest.after", chest.GetInventory().CountItems(Item("CarrotSeeds").m_itemData.m_shared.m_name, -1, true));
            Report("available.after", Call(compat, "Available", player, sapling, 10));
            // A request whose validation fails charges nothing; one whose placement throws is rolled back.
            string reason = null;
            // The same -1 sentinels, so any callback that does not fire stays visible in the
            // results.
            int invalidUnits = -1, rolled = -1, failedUnits = -1;
            bool threw = false;
            ((IDisposable)Call(compat, "Request", player, sapling, 1, (Func<bool>)(() => false), apply,
                (Action<int>)(units => { }), (Action<int, string>)((units, error) => { invalidUnits = units; reason = error; }))).Dispose();
            Report("invalid.completed", invalidUnits);
            // Only whether a reason was given is reported, not its text.
            Report("invalid.reason", reason != null);
            try
            {
                // Apply throws before calling commit. The callbacks record rollback and completion
                // units before the exception leaves Request wrapped by Invoke, and threw is set
                // when it does.
                Call(compat, "Request", player, sapling, 1, (Func<bool>)(() => true), (Action<int, Action>)((units, commit) => throw new InvalidOperationException("placement failed")),
                    (Action<int>)(units => rolled = units), (Action<int, string>)((units, error) => failedUnits = units));
            }
            catch (TargetInvocationException) { threw = true; }
            Report("failed.threw", threw);
            Report("failed.rolled_back", rolled);
            Report("failed.completed", failedUnits);
            // Read after both failed requests, for comparison with chest.after.
            Report("chest.unchanged", chest.GetInventory().CountItems(Item("CarrotSeeds").m_itemData.m_shared.m_name, -1, true));
            yield return null;
            // A plain placement 3 m behind the player, outside any request, made one frame later.
            Report("place.direct", player.PlacePiece(sapling, player.transform.position + Vector3.back * 3f, Quaternion.identity, false, true));
        }

        /// <summary>terrain-cost: a terrain bill's quote counts the stock of the loaded provider and its discount.</summary>
        private static IEnumerator TerrainCost()
        {
            Player player = Player.m_localPlayer;
            Type providers = Groundwork("TerrainCostProviders");
            // The Hoe's raise piece, whose own resources are checked at the end to be unchanged.
            Piece raise = Table("Hoe").m_pieces.First(p => p.name == "raise").GetComponent<Piece>();
            // A separate bill of 4 Stone; the piece's resources are not this array, and bill.after
            // shows whether Quote altered it.
            Piece.Requirement[] bill = { new Piece.Requirement { m_resItem = Item("Stone"), m_amount = 4 } };
            // The bag holds 1 Stone and the chest 3 m away holds 5.
            Bag("Stone", 1);
            Container chest = Chest(player.transform.position + Vector3.right * 3f, "Stone", 5);
            Quote("near", providers, player, raise, bill, 1);
            // The same chest is moved far off and back rather than replaced, and each move gets a
            // frame before the next quote.
            chest.transform.position = player.transform.position + Vector3.right * 200f;
            yield return null;
            Quote("far", providers, player, raise, bill, 1);
            chest.transform.position = player.transform.position + Vector3.right * 3f;
            yield return null;
            Bag("Stone", 2);
            Quote("bag2", providers, player, raise, bill, 2);
            if (Chainloader.PluginInfos.ContainsKey("Azumatt.AzuCraftyBoxes"))
            {
                Setting("Azumatt.AzuCraftyBoxes", "General", "PreventPulling", true);
                Quote("prevented", providers, player, raise, bill, 2);
                Setting("Azumatt.AzuCraftyBoxes", "General", "PreventPulling", false);
                // The exclusion names the chest GameObject and the item, in the form "name:item".
                Setting("Azumatt.AzuCraftyBoxes", "General", "Excluded", "piece_chest_wood:Stone");
                Quote("excluded", providers, player, raise, bill, 2);
                Setting("Azumatt.AzuCraftyBoxes", "General", "Excluded", "");
                Setting("Azumatt.AzuCraftyBoxes", "General", "LeaveInBox", 2);
                Quote("leave2", providers, player, raise, bill, 2);
            }
            // Both results are taken after every quote and setting change above.
            Report("bill.after", bill[0].m_amount);
            Report("piece.resources.kept", raise.m_resources.Length == 1 && raise.m_resources[0].m_resItem.name == "Stone" && raise.m_resources[0].m_amount == 2);
        }

        /// <summary>
        /// terrain-alt-cost end to end: the Hoe's raise costs "Wood or Stone" (terraintools.yml); with only
        /// Stone in a chest nearby, the Stone row is chosen, the piece can be built and placing it pays from the chest.
        /// </summary>
        private static IEnumerator TerrainAlternatives()
        {
            Player player = Player.m_localPlayer;
            Bag("Stone", 0);
            Bag("Wood", 0);
            Container chest = Chest(player.transform.position + Vector3.right * 3f, "Stone", 5);
            player.SetPlaceMode(Table("Hoe"));
            Piece raise = Table("Hoe").m_pieces.First(p => p.name == "raise").GetComponent<Piece>();
            yield return null;
            Report("have", player.HaveRequirements(raise, Player.RequirementMode.CanBuild));
            Report("bill", CostOf(Table("Hoe"), "raise"));
            string stone = Item("Stone").m_itemData.m_shared.m_name;
            // The first resource row's amount (0 if the piece has none) is the Stone the chest
            // should lose.
            int amount = raise.m_resources.Length > 0 ? raise.m_resources[0].m_amount : 0;
            player.ConsumeResources(raise.m_resources, 0, -1, 1);
            // True when the chest lost exactly that amount: with an amount of 2, 5 - 3 = 2.
            Report("chest.paid", 5 - chest.GetInventory().CountItems(stone, -1, true) == amount);
            // Empties the chest. The 0.5 s wait that follows, in unscaled time, outlasts the 0.2 s
            // refresh, so have.empty sees a quote made without any Stone.
            chest.GetInventory().RemoveItem(stone, 5, -1);
            // The quotes refresh every 0.2 s.
            for (float until = Time.unscaledTime + 0.5f; Time.unscaledTime < until;) yield return null;
            Report("have.empty", player.HaveRequirements(raise, Player.RequirementMode.CanBuild));
        }

        /// <summary>
        /// Quote's last two parameters are outputs: Invoke writes them back into args[4] and
        /// args[5], which become the .stock and .needed results. The bag count is passed unchanged.
        /// </summary>
        private static void Quote(string key, Type providers, Player player, Piece piece, Piece.Requirement[] bill, int bag)
        {
            object[] args = { player, piece, bill, bag, 0, 0 };
            bool affordable = (bool)AccessTools.Method(providers, "Quote").Invoke(null, args);
            Report(key + ".affordable", affordable);
            Report(key + ".stock", args[4]);
            Report(key + ".needed", args[5]);
        }

        /// <summary>
        /// Static because SeeReplant, a Harmony prefix, has to be a static method.
        /// </summary>
        private static object replantSeen;

        /// <summary>
        /// Runs before each Player.PlacePiece while the watch patch is active; the last call's
        /// ReplantPlayer value is the one kept.
        /// </summary>
        private static void SeeReplant()
        {
            Type compat = Groundwork("PathOfValheimanCompatSystem");
            if (compat != null) replantSeen = Get(compat, "ReplantPlayer");
        }

        /// <summary>The four Path of Valheiman jobs: seed handoff, planting, growth and gathering, hives.</summary>
        private IEnumerator PathOfValheiman()
        {
            const string pov = "treextr.pathofvalheiman";
            Player player = Player.m_localPlayer;
            // Null without Groundwork; each Groundwork-specific read below is guarded by it.
            Type compat = Groundwork("PathOfValheimanCompatSystem");
            if (compat != null)
            {
                Report("gw.active", Get(compat, "IsActive"));
                Report("gw.coordinate", Get(compat, "CanCoordinateSeedDrops"));
                Report("gw.uses_cultivation", Get(compat, "UsesCultivation"));
            }

            // pov-seed-handoff: PoV's Cuttings seed for a forage Groundwork's seed drop claims, and for one it does not.
            Setting(pov, "Tree", "Cuttings", 1f);
            // A chance of 1 makes the cutting drop certain, so the log difference is
            // deterministic.
            Setting(pov, "Tunables", "cuttings.chance", 1f);
            Vector3 at = player.transform.position + Vector3.forward * 2f;
            Pickable raspberry = Spawn<Pickable>("Pickable_Raspberry", at);
            yield return null;
            // The compat != null test short-circuits, so CultivationSeedSystem is not looked up
            // when Groundwork is absent.
            Report("claims.raspberry", compat != null && (bool)Call(Groundwork("CultivationSeedSystem"), "ClaimsPickable", raspberry));
            int before = CountLogs("Bonus drop: 1 PoV_CuttingRaspberry");
            Report("pick.raspberry", raspberry.Interact(player, false, false));
            Report("cuttings.raspberry", CountLogs("Bonus drop: 1 PoV_CuttingRaspberry") - before);
            // The carrot is spawned 10 m to the right of the raspberry, and each count covers only
            // lines logged during its own pick.
            Pickable carrot = Spawn<Pickable>("Pickable_Carrot", at + Vector3.right * 10f);
            yield return null;
            before = CountLogs("Bonus drop: 1 PoV_CuttingCarrot");
            carrot.Interact(player, false, false);
            Report("cuttings.carrot", CountLogs("Bonus drop: 1 PoV_CuttingCarrot") - before);
            Setting(pov, "Tree", "Cuttings", 0f);

            // pov-growth-gather: the wild regrowth rate is stored instead of a backdated picked time; grow time; hover.
            Setting(pov, "Tree", "WildRegrowth", 0.5f);
            Pickable blueberry = Spawn<Pickable>("Pickable_Blueberry", at + Vector3.left * 10f);
            yield return null;
            blueberry.Interact(player, false, false);
            ZDO zdo = blueberry.GetComponent<ZNetView>().GetZDO();
            // Treats the stored picked time as DateTime ticks and subtracts it from the network
            // time. A pick recorded as now gives about 0 s; a backdated one gives a large value.
            double backdated = (ZNet.instance.GetTime() - new DateTime(zdo.GetLong(ZDOVars.s_pickedTime, 0L))).TotalSeconds;
            // The key is hashed with GetStableHashCode as the ZDO stores it; the default of 1 is
            // read when no rate was written.
            Report("regrow.rate", zdo.GetFloat("Groundwork_PoVRespawnRate".GetStableHashCode(), 1f));
            Report("regrow.backdated_s", Math.Round(backdated));
            Report("regrow.respawn_s", blueberry.m_respawnTimeMinutes * 60f);
            Setting(pov, "Tree", "WildRegrowth", 0f);
            Plant sapling = Spawn<Plant>("sapling_carrot", at + Vector3.back * 10f);
            yield return null;
            float plain = sapling.GetGrowTime();
            Setting(pov, "Tree", "GrowSpeed", 1f);
            // Grow time with GrowSpeed 1 divided by the plain grow time, rounded to three
            // decimals; 1 means unchanged.
            Report("grow.ratio", Math.Round(sapling.GetGrowTime() / plain, 3));
            Setting(pov, "Tree", "GrowSpeed", 0f);
            // The sapling stands on ground nobody cultivated, so the requirement is lifted before
            // health and status are recomputed for the hover.
            sapling.m_needCultivatedGround = false;
            sapling.UpdateHealth(sapling.TimeSincePlanted());
            Report("hover.status", sapling.GetStatus());
            Report("hover.bedwatch", sapling.GetHoverText().Contains("Bed Watch"));
            if (compat != null)
            {
                // With Groundwork's crop hover hints off, PoV's Bed Watch timer shows Groundwork's remaining growth.
                object tools = AccessTools.Field(Get(Groundwork("GroundworkPlugin"), "Settings").GetType(), "Tools").GetValue(Get(Groundwork("GroundworkPlugin"), "Settings"));
                ConfigEntryBase hints = (ConfigEntryBase)AccessTools.Field(tools.GetType(), "CropHoverHints").GetValue(tools);
                hints.BoxedValue = Enum.Parse(hints.SettingType, "Off");
                string hover = sapling.GetHoverText();
                Report("hover.bedwatch.hints_off", hover.Contains("Bed Watch"));
                object[] remaining = { sapling, 0f };
                AccessTools.Method(Groundwork("FarmingSkillSystem"), "TryGetPlantRemainingGrowthSeconds").Invoke(null, remaining);
                // The out value is truncated to whole seconds: 125.7 gives 125, which matches "Bed
                // Watch: 2m 5s". The check below also accepts 126 ("2m 6s"), allowing one second
                // between the two readings.
                int seconds = (int)(float)remaining[1];
                Report("hover.bedwatch.matches", hover.Contains("Bed Watch: " + seconds / 60 + "m " + seconds % 60 + "s") || hover.Contains("Bed Watch: " + (seconds + 1) / 60 + "m " + (seconds + 1) % 60 + "s"));
            }

            // Range pickup: a plain pick also picks the forage within MassPickupRadius; the air harvest tick does not.
            Setting(pov, "Tree", "MassPickupRadius", 3f);
            // The first raspberry is 30 m away, with a neighbour 2 m from it, inside the radius of
            // 3. The near one is 2 m behind the player and its neighbour 4.5 m behind, 2.5 m from
            // it.
            Vector3 patch = player.transform.position + Vector3.right * 30f;
            Pickable first = Spawn<Pickable>("Pickable_Raspberry", patch);
            Pickable neighbour = Spawn<Pickable>("Pickable_Raspberry", patch + Vector3.forward * 2f);
            Pickable near = Spawn<Pickable>("Pickable_Raspberry", player.transform.position + Vector3.back * 2f);
            Pickable nearNeighbour = Spawn<Pickable>("Pickable_Raspberry", player.transform.position + Vector3.back * 4.5f);
            yield return null;

            first.Interact(player, false, false);
            // Five frames let picks made on later frames take effect before they are read.
            for (int i = 0; i < 5; i++) yield return null;

            Report("range.plain.neighbour", neighbour.GetPicked());
            Setting(pov, "Tree", "AirHarvest", 3f);
            // The tick is invoked directly with a radius of 3. The near raspberry at 2 m is in
            // reach; its neighbour at 4.5 m is not, though it lies within the pickup radius of the
            // near one, so its state shows whether the tick set off a range pickup.
            AccessTools.Method(ModType(pov, "PassiveTree.AirHarvest"), "Tick").Invoke(null, null);
            Setting(pov, "Tree", "AirHarvest", 0f);
            for (int i = 0; i < 5; i++) yield return null;
            Report("range.air.first", near.GetPicked());
            Report("range.air.neighbour", nearNeighbour.GetPicked());
            Setting(pov, "Tree", "MassPickupRadius", 0f);

            // PoV's replant sets the picked crop's sapling again; Groundwork knows the replanting player meanwhile.
            Setting(pov, "Tree", "Replant", 1f);
            Bag("CarrotSeeds", 5);
            Pickable crop = Spawn<Pickable>("Pickable_Carrot", player.transform.position + Vector3.left * 40f);
            yield return null;
            // Plants are counted before the pick, so the difference afterwards counts only
            // saplings the replant added.
            int saplings = UnityEngine.Object.FindObjectsOfType<Plant>().Length;
            var watch = new Harmony("tests.compatdriver");
            // The prefix is installed only around the Interact call and removed right after.
            // UnpatchSelf removes only patches made under this Harmony id.
            watch.Patch(AccessTools.DeclaredMethod(typeof(Player), nameof(Player.PlacePiece)), prefix: new HarmonyMethod(typeof(Driver), nameof(SeeReplant)));
            crop.Interact(player, false, false);
            watch.UnpatchSelf();
            yield return null;
            Report("replant.saplings", UnityEngine.Object.FindObjectsOfType<Plant>().Length - saplings);
            Report("replant.seeds_left", player.GetInventory().CountItems(Item("CarrotSeeds").m_itemData.m_shared.m_name, -1, true));
            // Compares references, since both sides are typed object.
            Report("replant.player_seen", replantSeen == player);
            Report("replant.player_after", compat != null && Get(compat, "ReplantPlayer") == null);
            Setting(pov, "Tree", "Replant", 0f);

            // pov-planting: mass planting and the sowing table yield to Groundwork.
            Setting(pov, "Tree", "MassPlant", 1f);
            // The MassPlant property is read through its getter by reflection after the setting is
            // switched on.
            Report("massplant.allowed", AccessTools.PropertyGetter(ModType(pov, "PassiveTree.MassPlant"), "Allowed").Invoke(null, null));
            Report("sowing.pieces", Table("Cultivator").m_pieces.Count(p => p != null && p.name.StartsWith("PoV_Sow_")));
            Bag("CarrotSeeds", 20);
            int plants = UnityEngine.Object.FindObjectsOfType<Plant>().Length;
            Piece piece = ZNetScene.instance.GetPrefab("sapling_carrot").GetComponent<Piece>();
            // A single placement 22 m ahead of the player; the Plant count difference shows how
            // many saplings it produced.
            player.PlacePiece(piece, at + Vector3.forward * 20f, Quaternion.identity, false, true);
            yield return null;
            Report("massplant.placed", UnityEngine.Object.FindObjectsOfType<Plant>().Length - plants);
            Setting(pov, "Tree", "MassPlant", 0f);

            // Wild sowing off: Groundwork's cultivation pieces go with it once its pieces are rebuilt.
            Report("sowing.on.raspberry", CostOf(Table("Cultivator"), "Pickable_Raspberry"));
            Setting(pov, "Farming", "WildSowing", false);
            yield return null;
            Report("sowing.off.raspberry", CostOf(Table("Cultivator"), "Pickable_Raspberry"));
            // The cost is read again after Groundwork rebuilds its cultivation pieces, and the
            // pieces are rebuilt again once sowing is back on.
            if (compat != null) Call(Groundwork("CultivationSystem"), "RefreshAvailablePieces");
            Report("sowing.off.refreshed.raspberry", CostOf(Table("Cultivator"), "Pickable_Raspberry"));
            Setting(pov, "Farming", "WildSowing", true);
            if (compat != null) Call(Groundwork("CultivationSystem"), "RefreshAvailablePieces");

            // pov-hives: capacity and speed stay Groundwork's.
            Setting(pov, "Tree", "HiveCapacity", 2f);
            Setting(pov, "Tree", "HiveSpeed", 0.2f);
            // A bare GameObject given a ZNetView before the Beehive is added, then one frame
            // before it is used.
            GameObject hiveGo = new GameObject("Beehive");
            hiveGo.transform.position = at + Vector3.right * 20f;
            hiveGo.AddComponent<ZNetView>();
            Beehive hive = hiveGo.AddComponent<Beehive>();
            yield return null;
            // Taken before UpdateBees, to report whether the update changed the seconds per unit.
            float secPerUnit = hive.m_secPerUnit;
            hive.UpdateBees();
            Report("hive.max_after_update", hive.m_maxHoney);
            Report("hive.secperunit_kept", hive.m_secPerUnit == secPerUnit);
            Report("hive.hover", hive.GetHoverText());
            if (compat != null)
            {
                Report("hive.base", Call(compat, "HiveBaseCapacity", hive));
                Report("hive.speed", Math.Round((float)Call(compat, "HiveSpeedMultiplier", hive), 3));
                Report("hive.effective", Call(Groundwork("BeehivePollinationSystem"), "GetEffectiveMaxHoney", hive, true));
            }
        }
    }
}
