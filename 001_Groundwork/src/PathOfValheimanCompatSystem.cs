/*
 * Detects the PoV plugin through the BepInEx chainloader and, when it is found, binds delegates to
 * its static members and Harmony-patches its gathering, farming, wild sowing and beehive callbacks
 * so that Groundwork's planting, harvesting, growth and hive calculations take over where the two
 * overlap. Initialize finds the plugin, and TryInstall runs Install and then the optional
 * seed-drop handoff. Any failure in Install unpatches what it had patched and nulls the cached
 * delegates through ClearHooks. Each transpiler locates its expected instruction shape with
 * SingleMatch and throws if the shape differs, which aborts installation instead of editing
 * unexpected IL. Shared state is static: IsActive, the cached delegates and ReplantPlayer, which
 * Groundwork code reads while PoV callbacks run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Groundwork
{
    internal static class PathOfValheimanCompatSystem
    {
        /// <summary>
        /// Key looked up in the chainloader's plugin table, and also compared against Harmony patch
        /// owners in TryInstallSeedDrops.
        /// </summary>
        internal const string PluginGuid = "treextr.pathofvalheiman";
        /// <summary>
        /// Warning sink stored only once the seed-drop handoff has installed; LocalCuttingsUnlocked
        /// uses it to report a failing stat read.
        /// </summary>
        private static Action<string> _seedWarning;
        /// <summary>
        /// Bound to MassPlant.get_Allowed; OwnsPlanting consults it on every call.
        /// </summary>
        private static Func<bool> _massPlantAllowed;
        /// <summary>
        /// Bound only when the PoV assembly exposes Valheiman.Api.Stats.Has(string); its presence
        /// switches planting to the node-based mode reported by UsesMassPlantingNodes.
        /// </summary>
        private static Func<string, bool> _hasPovStat;
        /// <summary>
        /// Reads a named PoV tunable. It is non-null only after the seed handoff patch succeeds, so
        /// it doubles as the CanCoordinateSeedDrops flag, and a failing read resets it to null.
        /// </summary>
        private static Func<string, float> _povTunable;
        private static ConfigEntry<bool> _wildSowingEnabled;
        /// <summary>
        /// Compiled once in Install; it returns PoV's MassPickupRadius stat, or 0 when PoV has no
        /// stat set yet.
        /// </summary>
        private static Func<float> _pickupRadius;
        /// <summary>
        /// Ref to PoV's static massPicking flag; BeginGather and EndGather write through it.
        /// </summary>
        private static AccessTools.FieldRef<bool> _massPicking;
        private static Func<Beehive, int> _hiveCapacity;
        private static Func<Beehive, float> _meadowBonus;
        private static Func<ZNetView, string, float> _creditBonus;
        private static Func<Beehive, bool> _checkBiome;
        /// <summary>
        /// IsPresent is set as soon as the plugin is found, even if hooks later fail. IsActive
        /// becomes true only after every required patch is in place.
        /// </summary>
        internal static bool IsPresent { get; private set; }
        internal static bool IsActive { get; private set; }
        /// <summary>
        /// Player passed to PoV's Replant while that call runs; otherwise it holds the value
        /// restored by EndReplant, which is null outside any replant.
        /// </summary>
        internal static Player ReplantPlayer { get; private set; }
        internal static void Initialize(Harmony harmony)
        {
            // Returns quietly when the plugin is not loaded, leaving IsPresent and IsActive false.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(PluginGuid, out BepInEx.PluginInfo info)) return;
            TryInstall(harmony, info.Instance.GetType().Assembly, info.Metadata.Version,
                GroundworkPlugin.ModLogger.LogInfo, GroundworkPlugin.ModLogger.LogWarning);
        }
        /// <summary>
        /// Returns false instead of throwing, so a failed install only logs a warning. IsPresent
        /// stays true in that case because it is set first.
        /// </summary>
        internal static bool TryInstall(Harmony harmony, Assembly assembly, Version version,
            Action<string> logInfo, Action<string> logWarning)
        {
            IsPresent = true;
            try
            {
                Install(harmony, assembly);
                // Runs after Install because the handoff needs _hasPovStat, which Install binds.
                // Its own failures are logged inside it rather than rethrown.
                TryInstallSeedDrops(harmony, assembly, logWarning);
                // The second half of the message is chosen by UsesCultivation, which depends on
                // the state Install just set.
                logInfo(string.Format("Path of Valheiman {0} compatibility active after callback checks: shared planting/harvesting, growth and hive calculations coordinated; ", version) + (UsesCultivation ? "Wild sowing controls cultivation.yml planting; each planting costs one matching seed or spore." : "cultivation remains with PlantEverything/PoV."));
                return true;
            }
            catch (Exception error) { logWarning($"Path of Valheiman {version} compatibility hook installation failed: {error.Message}"); return false; }
        }
        internal static void Install(Harmony harmony, Assembly assembly)
        {
            // Each method is recorded before its patch is attempted, so the catch block also
            // unpatches a method whose patch threw, newest first.
            var installed = new List<MethodInfo>();
            try
            {
                // GetType with throwOnError true raises an exception when the type is missing, and
                // that exception feeds the rollback path.
                var field = AccessTools.DeclaredField(assembly.GetType("PassiveTree.Plugin", true), "WildSowingEnabled");
                if (field == null || !field.IsStatic || field.FieldType != typeof(ConfigEntry<bool>)) throw new MissingFieldException("PassiveTree.Plugin", "WildSowingEnabled");
                // A null value means PoV has not bound its configuration yet, so installing now
                // would leave CultivationEnabled unreadable.
                _wildSowingEnabled = field.GetValue(null) as ConfigEntry<bool> ?? throw new InvalidOperationException("PoV Wild sowing configuration is not initialized.");
                // Kept in a local because the same getter is patched again with
                // UseGroundworkPlanting when the Stats API exists.
                var massPlant = PovMethod("MassPlant", "get_Allowed", typeof(bool));
                _massPlantAllowed = AccessTools.MethodDelegate<Func<bool>>(massPlant);
                _massPicking = AccessTools.StaticFieldRefAccess<bool>(AccessTools.DeclaredField(assembly.GetType("PassiveTree.Gathering", true), "massPicking"));
                var statType = assembly.GetType("PassiveTree.Stat", true);
                var statSetType = assembly.GetType("PassiveTree.StatSet", true);
                // The expression tree is equivalent to "var stats = Gathering.S; return stats ==
                // null ? 0f : stats.Get(Stat.MassPickupRadius);". The enum member is parsed by
                // name so that no numeric value is fixed here, and compiling once spares each call
                // from reflection.
                var stats = Expression.Variable(statSetType, "stats");
                _pickupRadius = Expression.Lambda<Func<float>>(Expression.Block(new[] { stats },
                    Expression.Assign(stats, Expression.Call(PovMethod("Gathering", "get_S", statSetType))),
                    Expression.Condition(Expression.Equal(stats, Expression.Constant(null, statSetType)),
                    Expression.Constant(0f),
                    Expression.Call(stats, AccessTools.DeclaredMethod(statSetType, "Get", new[] { statType }),
                        Expression.Constant(Enum.Parse(statType, "MassPickupRadius"), statType))))).Compile();
                // Delegates used by HiveBaseCapacity and HiveSpeedMultiplier; each binding checks
                // the exact static signature through PovMethod.
                _hiveCapacity = AccessTools.MethodDelegate<Func<Beehive, int>>(PovMethod("CraftBee", "Max", typeof(int),
                    typeof(Beehive)));
                _meadowBonus = AccessTools.MethodDelegate<Func<Beehive, float>>(PovMethod("CraftBee", "MeadowBonus",
                    typeof(float), typeof(Beehive)));
                _creditBonus = AccessTools.MethodDelegate<Func<ZNetView, string, float>>(PovMethod("Credit", "Bonus",
                    typeof(float), typeof(ZNetView), typeof(string)));
                // CheckBiome is a Beehive instance method, so the open delegate takes the hive as
                // its first argument.
                _checkBiome = AccessTools.MethodDelegate<Func<Beehive, bool>>(
                    AccessTools.DeclaredMethod(typeof(Beehive), "CheckBiome", Type.EmptyTypes));
                // BeginGather can force PoV's massPicking flag on while its gathering postfix
                // runs, and the finalizer restores the flag even if the postfix throws.
                Patch(PovMethod("Gathering+Pickable_Interact", "Postfix", typeof(void), typeof(Pickable), typeof(Humanoid), typeof(bool)),
                    prefix: "BeginGather", finalizer: "EndGather");
                // Range pickup stays suppressed for the whole AirHarvest tick, and the finalizer
                // disposes the suppression handle on any exit.
                Patch(PovMethod("AirHarvest", "Tick", typeof(void)), prefix: "BeginAirHarvest",
                    finalizer: "EndAirHarvest");
                // The prefix runs before PoV's postfix body on the same ref grow time, so PoV's
                // adjustment starts from Groundwork's configured value.
                Patch(PovMethod("Farming+Plant_GetGrowTime", "Postfix", typeof(void), typeof(Plant), typeof(float).MakeByRefType()),
                    prefix: "ApplyPlantBaseTime");
                // PoV's wild-pick postfix writes a picked time; the transpiler replaces that write
                // with a stored respawn rate.
                Patch(PovMethod("Farming+Pickable_Interact_Wild", "Postfix", typeof(void), typeof(Pickable), typeof(Humanoid), typeof(bool)),
                    transpiler: "StoreRespawnRateInsteadOfBackdating");
                // Brackets Replant so ReplantPlayer names the replanting player for code reached
                // during the call.
                Patch(PovMethod("CraftFarmer", "Replant", typeof(void), typeof(Pickable), typeof(Player)),
                    prefix: "BeginReplant", finalizer: "EndReplant");
                // The bool prefix skips PoV's hover postfix when it returns false. When the
                // postfix does run, its timer uses Groundwork's remaining growth time.
                Patch(PovMethod("CraftFarmer+Plant_Hover", "Postfix", typeof(void), typeof(Plant), typeof(string).MakeByRefType()),
                    prefix: "AllowBedWatchTimer", transpiler: "UseRemainingGrowthTime");
                // The postfix re-checks PoV's free-planting result against any biome override
                // Groundwork has for the plant.
                Patch(PovMethod("MassPlant", "Free", typeof(bool), typeof(Plant), typeof(Vector3)),
                    postfix: "CheckPlantBiome");
                var beeData = assembly.GetType("PassiveTree.Borrowed", true);
                // The prefix takes PoV's Borrowed data by ref, which is why the type is resolved
                // by name just above.
                Patch(PovMethod("Conveniences+Beehive_UpdateBees", "Prefix", typeof(void), typeof(Beehive), beeData.MakeByRefType()),
                    transpiler: "KeepHiveTimeUnmodified");
                // Both prefixes take the hive capacity as a ref int and must keep seeing the plain
                // m_maxHoney value.
                foreach (var name in new[] { "CraftBee+Hive_Update", "CraftBee+Hive_Hover" })
                    Patch(PovMethod(name, "Prefix", typeof(void), typeof(Beehive), typeof(int).MakeByRefType()),
                        transpiler: "KeepHiveCapacityUnmodified");
                // Swarming and Honey read the effective capacity, which includes Groundwork's
                // pollination changes.
                Patch(PovMethod("CraftBee", "Swarming", typeof(void), typeof(Beehive)),
                    transpiler: "UseEffectiveHiveCapacity");
                Patch(PovMethod("CraftWorkHooks+Honey", "Postfix", typeof(void), typeof(Beehive), typeof(int)),
                    transpiler: "UseEffectiveHiveCapacity");
                // GetType without throwOnError returns null here, so when the API is absent,
                // node-based planting and the seed handoff stay off.
                var statsApi = assembly.GetType("Valheiman.Api.Stats");
                if (statsApi != null)
                {
                    var hasStat = statsApi.GetMethod("Has", BindingFlags.Public | BindingFlags.Static,
                        null, new[] { typeof(string) }, null);
                    if (hasStat == null || hasStat.ReturnType != typeof(bool))
                        throw new MissingMethodException("Valheiman.Api.Stats", "Has(string)");
                    _hasPovStat = (Func<string, bool>)Delegate.CreateDelegate(typeof(Func<string, bool>), hasStat);
                    // With node-based planting active, MassPlant.Allowed is forced false so that
                    // Groundwork handles planting.
                    Patch(massPlant, postfix: "UseGroundworkPlanting");
                }
                // The prefix and postfix detect a change of PoV's inTable flag, and the transpiler
                // gates its Wild sowing setting.
                Patch(PovMethod("WildSowing", "Sync", typeof(void)),
                    prefix: "BeginWildSowingSync",
                    transpiler: "UseCultivationRecipes", postfix: "EndWildSowingSync");
                // Set last, so a partial install never reports itself as active.
                IsActive = true;
            }
            catch (Exception error)
            {
                // The original error comes first; rollback errors are appended after it.
                var errors = new List<Exception> { error };
                foreach (var method in installed.AsEnumerable().Reverse())
                    try { harmony.Unpatch(method, HarmonyPatchType.All, harmony.Id); }
                    catch (Exception rollback) { errors.Add(rollback); }
                // Also resets IsActive and discards delegates bound before the failure, so no hook
                // refers to a half-installed state.
                ClearHooks();
                // Rollback problems are reported together with the cause; otherwise the rethrow
                // keeps the original exception and stack.
                if (errors.Count > 1) throw new AggregateException("PoV hook installation and rollback failed.", errors);
                throw;
            }

            // Prefixes the namespace, so nested types use "+" as in "Gathering+Pickable_Interact".
            // It demands a static method with exactly this return type and throws
            // MissingMethodException otherwise.
            MethodInfo PovMethod(string type, string name, Type result, params Type[] args)
            {
                var method = AccessTools.DeclaredMethod(assembly.GetType("PassiveTree." + type, true), name, args);
                if (method == null || !method.IsStatic || method.ReturnType != result) throw new MissingMethodException(type, name);
                return method;
            }
            void Patch(MethodInfo method, string prefix = null, string finalizer = null, string transpiler = null,
                string postfix = null)
            {
                installed.Add(method);
                // Wraps any Harmony error with the target's full name so the logged warning shows
                // which callback failed.
                try { harmony.Patch(method, prefix: Hook(prefix), postfix: Hook(postfix), transpiler: Hook(transpiler), finalizer: Hook(finalizer)); }
                catch (Exception error) { throw new InvalidOperationException($"{method.DeclaringType?.FullName}.{method.Name}: {error.GetBaseException().Message}", error); }
            }
            // Resolves a hook name to a static method of this class; a null name means no patch of
            // that kind.
            HarmonyMethod Hook(string name) { return name == null ? null : new HarmonyMethod(typeof(PathOfValheimanCompatSystem), name); }
        }
        /// <summary>
        /// Clears flags and delegates only; Harmony patches are left as they are.
        /// </summary>
        internal static void Shutdown() { IsPresent = false; ClearHooks(); }
        private static void ClearHooks()
        {
            IsActive = false;
            ReplantPlayer = null;
            _massPlantAllowed = null;
            _hasPovStat = null;
            _povTunable = null;
            _seedWarning = null;
            _wildSowingEnabled = null;
            _pickupRadius = null;
            _massPicking = null;
            _hiveCapacity = null;
            _meadowBonus = null;
            _creditBonus = null;
            _checkBiome = null;
        }
        /// <summary>
        /// True only when the system is active, node mode is off, the player is the local player,
        /// PoV allows mass planting, and the given piece (or the current placement ghost) carries a
        /// Plant.
        /// </summary>
        internal static bool OwnsPlanting(Player player, Piece piece = null)
        {
            if (!IsActive || UsesMassPlantingNodes || player == null || player != Player.m_localPlayer || !_massPlantAllowed()) return false;
            GameObject ghost = piece != null ? piece.gameObject : GameAccess.PlacementGhost(player);
            return ghost != null && ghost.GetComponent<Plant>() != null;
        }
        /// <summary>
        /// Node mode requires the Stats API delegate; MassPlantingUnlocked then asks PoV for the
        /// "MassPlant" stat.
        /// </summary>
        internal static bool UsesMassPlantingNodes { get { return IsActive && _hasPovStat != null; } }
        internal static bool MassPlantingUnlocked { get { return UsesMassPlantingNodes && _hasPovStat("MassPlant"); } }
        internal static bool CanCoordinateSeedDrops { get { return IsActive && _povTunable != null; } }
        /// <summary>
        /// Callers check CanCoordinateSeedDrops first, because _povTunable is null otherwise.
        /// </summary>
        private static bool CuttingsChancePositive { get { return _povTunable("cuttings.chance") > 0f; } }
        internal static bool CuttingsRewardAvailableForCatalog()
        {
            // Any failure reads as unavailable here, without disabling the handoff.
            try { return CanCoordinateSeedDrops && CuttingsChancePositive; }
            catch (Exception) { return false; }
        }
        internal static bool LocalCuttingsUnlocked
        {
            get
            {
                if (!CanCoordinateSeedDrops) return false;
                // A failure disables the handoff: nulling _povTunable makes AllowPovCuttings pass
                // PoV's own gate through again, and the seed providers are invalidated so
                // cultivation re-reads them.
                try { return _hasPovStat("Cuttings") && CuttingsChancePositive; }
                catch (Exception error)
                {
                    _povTunable = null; CultivationSystem.InvalidateSeedProviders();
                    _seedWarning?.Invoke("Cannot read Cuttings. Keeping PoV's seed drops: " + error.GetBaseException().Message);
                    return false;
                }
            }
        }
        /// <summary>
        /// Adds a transpiler to PoV's gathering reward so that Groundwork's seed system can claim
        /// pickables before PoV's Cuttings roll; on any failure PoV keeps its own seed drops.
        /// </summary>
        private static void TryInstallSeedDrops(Harmony harmony, Assembly assembly, Action<string> logWarning)
        {
            // Skipped without the Stats API, or when PlantEverythingCompatSystem is active.
            if (_hasPovStat == null || PlantEverythingCompatSystem.IsActive) return;
            var handoff = Helper(nameof(UseCultivationSeeds));
            MethodInfo reward = null;
            try
            {
                var type = assembly.GetType("PassiveTree.Gathering+Pickable_Interact", true);
                var standing = AccessTools.DeclaredMethod(type, "Prefix", new[] { typeof(Pickable), typeof(bool).MakeByRefType() });
                reward = AccessTools.DeclaredMethod(type, "Postfix", new[] { typeof(Pickable), typeof(Humanoid), typeof(bool) });
                var interact = Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(Pickable), "Interact",
                    new[] { typeof(Humanoid), typeof(bool), typeof(bool) }));
                // Confirms that both PoV patches on Pickable.Interact are attached and owned by
                // PoV, so the postfix edited below is the one that actually runs.
                if (interact == null || !interact.Prefixes.Any(p =>
                    p.owner == PluginGuid && p.PatchMethod == standing) ||
                    !interact.Postfixes.Any(p => p.owner == PluginGuid && p.PatchMethod == reward))
                    throw new InvalidOperationException("PoV's gathering prefix and postfix are not both installed on Pickable.Interact.");
                var tunables = AccessTools.DeclaredMethod(assembly.GetType("PassiveTree.Tunables", true), "Of", new[] { typeof(string) });
                var tunable = (Func<string, float>)Delegate.CreateDelegate(typeof(Func<string, float>), tunables);
                // Priority.Last orders this transpiler after any others on the same method.
                harmony.Patch(reward, transpiler: new HarmonyMethod(handoff) { priority = Priority.Last });
                // Assigned only after the patch succeeds, so CanCoordinateSeedDrops never reports
                // a handoff that is not installed.
                _povTunable = tunable;
                _seedWarning = logWarning;
            }
            catch (Exception error)
            {
                _povTunable = null;
                logWarning("PoV Cuttings seed handoff unavailable; keeping PoV's seed drops: " + error.GetBaseException().Message);
                // Unpatches only when this transpiler was actually attached to the reward method.
                if (reward == null || Harmony.GetPatchInfo(reward)?.Transpilers.Any(p => p.PatchMethod == handoff) != true) return;
                try { harmony.Unpatch(reward, handoff); }
                catch (Exception rollback) { logWarning("Could not remove the inactive PoV seed hook: " + rollback.Message); }
            }
        }
        /// <summary>
        /// Receives the Cuttings stat result left on the stack and the pickable. For example,
        /// unlocked true with a pickable claimed by CultivationSeedSystem gives false, so PoV's
        /// branch jumps past its seed reward.
        /// </summary>
        private static bool AllowPovCuttings(bool unlocked, Pickable pickable)
        {
            return unlocked && (!CanCoordinateSeedDrops || !CultivationSeedSystem.ClaimsPickable(pickable));
        }
        /// <summary>
        /// Expects "ldc Cuttings; Has; brfalse skip; Random.value; ldstr cuttings.chance;
        /// Tunables.Of; bge.un" followed by a seed branch ending in BonusDrop. It inserts "ldarg.0;
        /// call AllowPovCuttings" before the brfalse, so the branch tests the combined value.
        /// </summary>
        private static IEnumerable<CodeInstruction> UseCultivationSeeds(IEnumerable<CodeInstruction> instructions,
            MethodBase original)
        {
            var code = instructions.ToList();
            var assembly = original.Module.Assembly;
            var statType = assembly.GetType("PassiveTree.Stat", true);
            var statHas = AccessTools.DeclaredMethod(assembly.GetType("PassiveTree.StatSet", true), "Has", new[] { statType });
            var tunableOf = AccessTools.DeclaredMethod(assembly.GetType("PassiveTree.Tunables", true), "Of", new[] { typeof(string) });
            var seedFor = AccessTools.DeclaredMethod(assembly.GetType("PassiveTree.CraftItems", true), "SeedFor", new[] { typeof(string) });
            int chance = SingleMatch(code, c => c.opcode == OpCodes.Ldstr && Equals(c.operand, "cuttings.chance"));
            int seed = SingleMatch(code, c => c.Calls(seedFor));
            // Checks each instruction around the tunable string by its offset, and throws on any
            // deviation instead of guessing.
            if (!(chance >= 5 && chance + 2 < code.Count
                && code[chance - 4].LoadsConstant((Enum)Enum.Parse(statType, "Cuttings"))
                && code[chance - 3].Calls(statHas) && !statHas.IsStatic && statHas.ReturnType == typeof(bool)
                && (code[chance - 2].opcode == OpCodes.Brfalse || code[chance - 2].opcode == OpCodes.Brfalse_S)
                && code[chance - 2].operand is Label skip
                && code[chance - 1].Calls(AccessTools.PropertyGetter(typeof(UnityEngine.Random), "value"))
                && code[chance + 1].Calls(tunableOf)
                && (code[chance + 2].opcode == OpCodes.Bge_Un || code[chance + 2].opcode == OpCodes.Bge_Un_S)))
                throw new InvalidOperationException("PoV's Cuttings eligibility or probability gate changed.");
            // The first instruction after SeedFor that carries the skip label marks the end of the
            // reward block.
            int tail = code.FindIndex(seed + 1, c => c.labels.Contains(skip));
            // Both the probability branch and the seed-miss branch must land on that end, and the
            // instruction just before it must be the static void BonusDrop call.
            if (!(seed == chance + 13 && (tail == seed + 15 || tail == seed + 16)
                && code[chance + 3].IsLdarg(0) && code[chance + 4].LoadsField(AccessTools.Field(typeof(Pickable), "m_itemPrefab"))
                && code[chance + 10].IsLdarg(0) && code[chance + 11].LoadsField(AccessTools.Field(typeof(Pickable), "m_itemPrefab"))
                && code[seed + 8].IsLdarg(0) && code[seed + 9].LoadsConstant(1)
                && code[chance + 2].operand is Label branch && code[tail].labels.Contains(branch)
                && code[seed + 5].operand is Label miss && code[tail].labels.Contains(miss)
                && code[tail - 1].opcode == OpCodes.Call
                && code[tail - 1].operand is MethodInfo bonus
                && bonus.DeclaringType?.FullName == "PassiveTree.Gathering"
                && bonus.Name == "BonusDrop" && bonus.IsStatic && bonus.ReturnType == typeof(void)))
                throw new InvalidOperationException("PoV's Cuttings seed reward changed.");
            // BonusDrop may take an optional trailing ItemData; any other parameter list aborts
            // the patch.
            var parameters = bonus.GetParameters().Select(p => p.ParameterType).ToArray();
            var allowed = new[] { typeof(Player), typeof(GameObject), typeof(Pickable), typeof(int), typeof(Vector3?), typeof(bool) };
            if (!parameters.SequenceEqual(allowed) && !parameters.SequenceEqual(allowed.Append(typeof(ItemDrop.ItemData))))
                throw new InvalidOperationException("PoV's bonus drop signature changed.");
            var inequality = AccessTools.DeclaredMethod(typeof(UnityEngine.Object), "op_Inequality");
            // The reward block must call exactly, in order, Object inequality, name, SeedFor,
            // inequality and BonusDrop.
            if (!code.Skip(chance + 3).Take(tail - chance - 3).Where(c => c.opcode.FlowControl == FlowControl.Call).Select(c => c.operand)
                .SequenceEqual(new object[] { inequality, AccessTools.PropertyGetter(typeof(UnityEngine.Object), "name"), seedFor, inequality, bonus }))
                throw new InvalidOperationException("PoV's Cuttings branch contains additional or changed calls.");
            // Argument 0 of the static postfix is the Pickable. Labels and exception blocks move
            // to the new first instruction, so jumps that targeted the brfalse now run the
            // inserted call too.
            var provider = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[chance - 2]).MoveBlocksFrom(code[chance - 2]);
            code.InsertRange(chance - 2, new[] { provider, new CodeInstruction(OpCodes.Call, Helper(nameof(AllowPovCuttings))) });
            return code;
        }
        /// <summary>
        /// Groundwork handles cultivation planting only while active, with the Wild sowing setting
        /// bound, and without PlantEverythingCompatSystem.
        /// </summary>
        internal static bool UsesCultivation { get { return IsActive && _wildSowingEnabled != null && !PlantEverythingCompatSystem.IsActive; } }
        /// <summary>
        /// True whenever Groundwork is not handling cultivation; otherwise it follows PoV's Wild
        /// sowing setting.
        /// </summary>
        internal static bool CultivationEnabled { get { return !UsesCultivation || _wildSowingEnabled.Value; } }
        /// <summary>
        /// Inserted right after PoV reads its setting, so PoV sees false whenever Groundwork
        /// handles cultivation.
        /// </summary>
        private static bool AllowPovWildSowing(bool enabled)
        {
            return enabled && !UsesCultivation;
        }
        /// <summary>
        /// Records the inTable field before Sync runs.
        /// </summary>
        private static void BeginWildSowingSync(bool ___inTable, out bool __state)
        { __state = ___inTable; }
        /// <summary>
        /// Refreshes the available pieces only when Sync changed inTable.
        /// </summary>
        private static void EndWildSowingSync(bool ___inTable, bool __state)
        { if (UsesCultivation && __state != ___inTable) CultivationSystem.RefreshAvailablePieces(); }
        private static IEnumerable<CodeInstruction> UseCultivationRecipes(IEnumerable<CodeInstruction> instructions)
        {
            var code=instructions.ToList();
            // Exactly one read of the WildSowingEnabled field must exist, and the Value getter
            // must follow it immediately.
            int read=SingleMatch(code,c=>c.opcode==OpCodes.Ldsfld && c.operand is FieldInfo f
                && f.DeclaringType?.FullName=="PassiveTree.Plugin" && f.Name=="WildSowingEnabled"
                && f.FieldType==typeof(BepInEx.Configuration.ConfigEntry<bool>));
            var getter=AccessTools.PropertyGetter(typeof(BepInEx.Configuration.ConfigEntry<bool>),"Value");
            int value=SingleMatch(code,c=>c.Calls(getter));
            if(value!=read+1) throw new InvalidOperationException("PoV Wild sowing configuration read changed.");
            code.Insert(value+1,new CodeInstruction(OpCodes.Call,Helper(nameof(AllowPovWildSowing))));
            return code;
        }
        /// <summary>
        /// Postfix on MassPlant.Allowed: with node mode active, PoV's mass planting is reported as
        /// not allowed.
        /// </summary>
        private static void UseGroundworkPlanting(ref bool __result)
        { if (UsesMassPlantingNodes) __result = false; }
        /// <summary>
        /// True while PoV is mass-picking or has a positive pickup radius; both delegates must be
        /// bound, which IsActive guarantees.
        /// </summary>
        internal static bool OwnsRangeHarvest { get { return IsActive && (_massPicking() || _pickupRadius() > 0f); } }
        /// <summary>
        /// A null state means nothing was changed. Otherwise the old flag is saved and massPicking
        /// is forced on while range pickup is suppressed.
        /// </summary>
        private static void BeginGather(out bool? __state)
        {
            __state = null;
            if (!FarmingSkillSystem.RangePickupSuppressed) return;
            __state = _massPicking();
            _massPicking() = true;
        }
        private static void EndGather(bool? __state) { if (__state.HasValue) _massPicking() = __state.Value; }
        /// <summary>
        /// Positional names bind to PoV's postfix parameters, the Plant and its ref grow time.
        /// </summary>
        private static void ApplyPlantBaseTime(Plant __0, ref float __1)
        {
            FarmingSkillSystem.ApplyConfiguredPlantGrowTime(__0, ref __1);
        }
        /// <summary>
        /// Saving the previous player lets nested replants restore the outer one.
        /// </summary>
        private static void BeginReplant(Player __1, out Player __state)
        { __state = ReplantPlayer; ReplantPlayer = __1; }
        private static void EndReplant(Player __state)
        { ReplantPlayer = __state; }
        /// <summary>
        /// Returns true, letting PoV's hover postfix run, only when hints are off, the plant is
        /// null or the plant is not Healthy.
        /// </summary>
        private static bool AllowBedWatchTimer(Plant __0)
        {
            return GroundworkToolsDomain.CropHoverHintMode == CropHoverHintMode.Off || __0 == null || __0.GetStatus() != Plant.Status.Healthy;
        }
        private static void BeginAirHarvest(out FarmingSkillSystem.RangePickupSuppression __state)
        {
            // The returned handle is disposed by EndAirHarvest in the finalizer.
            __state = FarmingSkillSystem.SuppressRangePickup();
        }
        private static void EndAirHarvest(FarmingSkillSystem.RangePickupSuppression __state)
        {
            __state.Dispose();
        }
        /// <summary>
        /// Yields 0 when Groundwork cannot compute the remaining seconds; the double type matches
        /// the subtraction it replaces.
        /// </summary>
        private static double RemainingGrowthTime(Plant plant)
        {
            return FarmingSkillSystem.TryGetPlantRemainingGrowthSeconds(plant, out float seconds) ? seconds : 0d;
        }
        /// <summary>
        /// Only a true result is re-checked, so the override can deny planting but never permit
        /// what PoV refused.
        /// </summary>
        private static void CheckPlantBiome(Plant __0, Vector3 __1, ref bool __result)
        {
            if (__result && GrowthOverrideSystem.TryGetPlantRule(__0, out var rule) && rule.HasBiomeOverride)
                __result = GrowthOverrideSystem.IsBiomeAllowed(rule.BiomeMask, Heightmap.FindHeightmap(__1), __1);
        }
        /// <summary>
        /// Falls back to the game's m_maxHoney when the PoV hooks are inactive.
        /// </summary>
        internal static int HiveBaseCapacity(Beehive hive)
        {
            return IsActive ? _hiveCapacity(hive) : hive.m_maxHoney;
        }
        private static int EffectiveHiveCapacity(Beehive hive)
        {
            return BeehivePollinationSystem.GetEffectiveMaxHoney(hive, true);
        }
        /// <summary>
        /// Requires an active install, since the delegate is null otherwise.
        /// </summary>
        internal static bool CheckHiveBiome(Beehive hive) { return _checkBiome(hive); }
        internal static float HiveSpeedMultiplier(Beehive hive)
        {
            if (!IsActive) return 1f;
            float total = _creditBonus(GameAccess.BeehiveView(hive), "hive") + _meadowBonus(hive);
            // Example: a credit bonus of 0.25 plus a meadow bonus of 0.1 gives 1.35. A
            // non-positive, NaN or infinite total gives 1.
            return total > 0f && !float.IsNaN(total) && !float.IsInfinity(total) ? 1f + total : 1f;
        }
        /// <summary>
        /// ZDO key for the respawn multiplier, hashed from a fixed string.
        /// </summary>
        private static readonly int RespawnRateKey = "Groundwork_PoVRespawnRate".GetStableHashCode();
        /// <summary>
        /// Takes the arguments of ZDO.Set(int, long) plus the multiplier pushed before it; the key
        /// and time are dropped, so the picked time is not written.
        /// </summary>
        private static void StoreRespawnRate(ZDO zdo, int key, long changedTime, float multiplier) { zdo.Set(RespawnRateKey, ValidRate(multiplier)); }
        /// <summary>
        /// Keeps only finite rates above 1; for example, 0.5 becomes 1 and 2 stays 2.
        /// </summary>
        private static float ValidRate(float rate) { return rate > 1f && !float.IsNaN(rate) && !float.IsInfinity(rate) ? rate : 1f; }
        internal static float RespawnRate(ZDO zdo) { return IsActive ? ValidRate(zdo.GetFloat(RespawnRateKey, 1f)) : 1f; }
        internal static void ResetRespawnRate(Pickable pickable)
        {
            if (!IsActive || pickable == null) return;
            var view = GameAccess.PickableView(pickable);
            // Only the owner writes, and only when the stored value differs from 1, so an
            // unchanged ZDO is left alone.
            if (view != null && view.IsValid() && view.IsOwner() && view.GetZDO().GetFloat(RespawnRateKey, 1f) != 1f)
                view.GetZDO().Set(RespawnRateKey, 1f);
        }
        private static int SingleMatch(List<CodeInstruction> code, Predicate<CodeInstruction> match)
        {
            // Throws unless exactly one instruction matches, which makes each transpiler edit a
            // single known site.
            int first = code.FindIndex(match);
            if (first < 0 || code.FindIndex(first + 1, match) >= 0) throw new InvalidOperationException("PoV callback IL did not match the reviewed single operation.");
            return first;
        }
        private static MethodInfo Helper(string name)
        {
            // Looks up a hook of this class by name; callers pass nameof so a rename stays in
            // step.
            return AccessTools.DeclaredMethod(typeof(PathOfValheimanCompatSystem), name);
        }
        /// <summary>
        /// Before the Faster(ref float, float) call, pops its float argument and pushes 0f, so
        /// Faster is always called with 0 as its second argument.
        /// </summary>
        private static IEnumerable<CodeInstruction> KeepHiveTimeUnmodified(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            int index = SingleMatch(code, c => c.opcode == OpCodes.Call && c.operand is MethodInfo method
                && method.IsStatic && method.DeclaringType?.FullName == "PassiveTree.Borrowed" && method.ReturnType == method.DeclaringType
                && method.Name == "Faster" && method.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(float).MakeByRefType(), typeof(float) }));
            // The Pop takes the call's labels and blocks, so any jump to the call first runs the
            // replacement.
            var provider = new CodeInstruction(OpCodes.Pop).MoveLabelsFrom(code[index]).MoveBlocksFrom(code[index]);
            code.InsertRange(index, new[] { provider, new CodeInstruction(OpCodes.Ldc_R4, 0f) });
            return code;
        }
        private static bool CallsHiveMax(CodeInstruction c)
        {
            // Matches only a static int CraftBee.Max(Beehive) call.
            return c.opcode == OpCodes.Call && c.operand is MethodInfo method && method.IsStatic
                && method.DeclaringType?.FullName == "PassiveTree.CraftBee" && method.Name == "Max" && method.ReturnType == typeof(int)
                && method.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(Beehive) });
        }
        private static IEnumerable<CodeInstruction> KeepHiveCapacityUnmodified(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            int index = SingleMatch(code, CallsHiveMax);
            // The Beehive already on the stack is consumed by ldfld m_maxHoney exactly as it was
            // by Max.
            code[index].opcode = OpCodes.Ldfld;
            code[index].operand = AccessTools.Field(typeof(Beehive), "m_maxHoney");
            return code;
        }
        private static IEnumerable<CodeInstruction> UseEffectiveHiveCapacity(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var capacity = AccessTools.Field(typeof(Beehive), "m_maxHoney");
            // Accepts either a Max call or an m_maxHoney load; both consume a Beehive, which
            // EffectiveHiveCapacity(hive) takes as well.
            int index = SingleMatch(code, c => CallsHiveMax(c) || c.LoadsField(capacity));
            code[index].opcode = OpCodes.Call;
            code[index].operand = Helper(nameof(EffectiveHiveCapacity));
            return code;
        }
        /// <summary>
        /// Finds the StatSet.Apply result stored into a local, loads that local before the single
        /// ZDO.Set(int, long), and turns the Set into StoreRespawnRate.
        /// </summary>
        private static IEnumerable<CodeInstruction> StoreRespawnRateInsteadOfBackdating(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            int apply = SingleMatch(code, c => (c.opcode == OpCodes.Call || c.opcode == OpCodes.Callvirt) && c.operand is MethodInfo method
                && !method.IsStatic && method.DeclaringType?.FullName == "PassiveTree.StatSet" && method.Name == "Apply" && method.ReturnType == typeof(float)
                && method.GetParameters() is ParameterInfo[] p && p.Length == 2 && p[0].ParameterType.FullName == "PassiveTree.Stat" && p[0].ParameterType.IsEnum && p[1].ParameterType == typeof(float));
            if (apply + 1 >= code.Count) throw new InvalidOperationException("PoV wild growth multiplier local was not found.");
            var local = code[apply + 1];
            // Maps each store form to its matching load; any other instruction after Apply aborts
            // the patch.
            CodeInstruction load = local.opcode == OpCodes.Stloc_0 ? new CodeInstruction(OpCodes.Ldloc_0)
                : local.opcode == OpCodes.Stloc_1 ? new CodeInstruction(OpCodes.Ldloc_1)
                : local.opcode == OpCodes.Stloc_2 ? new CodeInstruction(OpCodes.Ldloc_2)
                : local.opcode == OpCodes.Stloc_3 ? new CodeInstruction(OpCodes.Ldloc_3)
                : local.opcode == OpCodes.Stloc || local.opcode == OpCodes.Stloc_S ? new CodeInstruction(OpCodes.Ldloc, local.operand)
                : throw new InvalidOperationException("PoV wild growth multiplier local was not found.");
            // Only checks that exactly one s_pickedTime load exists; its index is not used.
            int pickedTime = SingleMatch(code, c => c.LoadsField(AccessTools.Field(typeof(ZDOVars), "s_pickedTime")));
            int set = SingleMatch(code, c => c.Calls(AccessTools.Method(typeof(ZDO), "Set", new[] { typeof(int), typeof(long) })));
            // Labels and blocks move from the Set to the inserted load, so jumps to the Set still
            // push the multiplier first.
            load.MoveLabelsFrom(code[set]).MoveBlocksFrom(code[set]);
            code[set].opcode = OpCodes.Call;
            code[set].operand = Helper(nameof(StoreRespawnRate));
            // Inserting at the Set's index pushes the rewritten call one place down, right after
            // the load.
            code.Insert(set, load);
            return code;
        }
        /// <summary>
        /// Replaces "GetGrowTime(); conv.r8; ldarg.0; TimeSincePlanted(); sub" with
        /// RemainingGrowthTime(plant), reusing the Plant already on the stack.
        /// </summary>
        private static IEnumerable<CodeInstruction> UseRemainingGrowthTime(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            int grow = SingleMatch(code, c => c.Calls(AccessTools.DeclaredMethod(typeof(Plant), "GetGrowTime")));
            if (grow + 4 >= code.Count || code[grow + 1].opcode != OpCodes.Conv_R8 || code[grow + 2].opcode != OpCodes.Ldarg_0
                || !code[grow + 3].Calls(AccessTools.DeclaredMethod(typeof(Plant), "TimeSincePlanted"))
                || code[grow + 4].opcode != OpCodes.Sub)
                throw new InvalidOperationException("PoV Bed Watch timer expression changed.");
            code[grow].opcode = OpCodes.Call;
            code[grow].operand = Helper(nameof(RemainingGrowthTime));
            // The four following instructions become Nops rather than being removed, so indices
            // and any labels on them stay valid.
            for (int i = grow + 1; i <= grow + 4; i++) { code[i].opcode = OpCodes.Nop; code[i].operand = null; }
            return code;
        }
    }
}
