/*
 * Starts the plugin and then keeps it running. Awake binds every setting with auto-save off, moves
 * settings that are new or still at an earlier default, and writes the file once. It then hooks
 * each Harmony patch class and starts each part separately, so a failure is logged and the rest
 * still load. Changes to settings are only queued by the SettingChanged handler; Update hands them
 * to ConfigSync on the next frame, registers the RPCs once per routed RPC instance, and runs the
 * ticks. Any type whose tick throws is turned off for good.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus
{
    [BepInPlugin("midgardplus", "MidgardPlus", "1.54.2")]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    public partial class Plugin
    {
        /// <summary>
        /// BepInEx writes config sections sorted by name, so the number at the front of each
        /// heading sets its place in the file.
        /// </summary>
        internal const string SecQoL = "1 - Quality of Life";
        internal const string SecPlayer = "2 - Player";
        internal const string SecBuild = "3 - Building";
        internal const string SecCombat = "4 - Combat";
        internal const string SecCraft = "5 - Production";
        internal const string SecWorld = "6 - World";

        /// <summary>
        /// Null until Awake runs; Detail checks it so that it can be called earlier without
        /// failing.
        /// </summary>
        public static ManualLogSource Log;

        /// <summary>This plugin's config file.</summary>
        public static ConfigFile Settings;

        internal static ConfigEntry<KeyboardShortcut> EnchantRerollKey;
        internal static ConfigEntry<KeyboardShortcut> EnchantRaiseKey;

        /// <summary>
        /// Created once in PatchEach with the id "midgardplus".
        /// </summary>
        private static Harmony _harmony;
        /// <summary>
        /// The ZRoutedRpc instance the handlers were last registered on, compared by reference, so
        /// a new session's instance gets registered again.
        /// </summary>
        private static ZRoutedRpc _rpcsFor;
        /// <summary>
        /// Set by SavedSettings and cleared by the next Update that has queued changes, so it
        /// covers just one batch.
        /// </summary>
        private static bool _ownSave;

        /// <summary>A log line only with "Detailed log" on.</summary>
        public static void Detail(string message, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            // Returns quietly before DetailedLog is bound, before Awake has set Log, or when the
            // option is off.
            if (DetailedLog == null || !DetailedLog.Value || Log == null)
            {
                return;
            }

            // The compiler passes the full path of the calling source file; only the file name is
            // kept, so each line starts with "[file:line]".
            string place = Path.GetFileName(file);
            // DetailPlaces is shared and Detail may run on any thread, so the lookup and insert
            // are locked. The first call from a file creates its set, and repeat calls from the
            // same site are absorbed by the HashSet.
            lock (DetailPlaces)
            {
                if (!DetailPlaces.TryGetValue(place, out HashSet<int> lines))
                {
                    DetailPlaces[place] = lines = new HashSet<int>();
                }
                lines.Add(line);
            }
            Log.LogInfo("[" + place + ":" + line + "] " + message);
        }

        /// <summary>Whether a setting must never be shown or sent: the Discord webhook address.</summary>
        public static bool IsSecret(string section, string key)
        {
            // Gives false while DiscordWebhookUrl is not yet bound; otherwise both section and key
            // must match exactly.
            return DiscordWebhookUrl != null && section == DiscordWebhookUrl.Definition.Section && key == DiscordWebhookUrl.Definition.Key;
        }

        /// <summary>Code saved the file itself: the change events it raised are its own and are let through at once.</summary>
        public static void SavedSettings()
        {
            _ownSave = true;
        }

        /// <summary>The build's tag, from the assembly's informational version; empty for a release.</summary>
        private static string ReadDevBuild()
        {
            // A missing attribute counts as an empty version.
            string v = typeof(Plugin).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
            int plus = v.IndexOf('+');
            // Takes the text after the first '+', for example "1.54.2+dev" gives "dev"; a version
            // with no '+' gives "".
            return plus < 0 ? "" : v.Substring(plus + 1);
        }

        private void Awake()
        {
            // Logger and Config belong to the plugin instance; they are stored in statics so
            // static code throughout the plugin can reach them.
            Log = Logger;
            Settings = Config;

            // The keys the file held before this start: a setting it lacks is new and starts at vanilla.
            HashSet<string> onDisk = ReadKeysOnDisk(Config.ConfigFilePath);
            // Checked before the Config.Save below creates the file. On a first run there is
            // nothing to compare against, so no setting is moved to vanilla.
            bool hadFile = File.Exists(Config.ConfigFilePath);

            // With auto-save on, each Bind would rewrite the file; it is turned off here and the
            // caller's choice is put back after the moves, followed by one save.
            bool saveOnSet = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            BindWorldPack();
            BindPackDoors();
            BindPackWorld();
            BindPackMap();
            BindPackWards();
            BindPackCollectors();
            BindPackSkills();
            BindPackHearth();
            BindPackBuildGuard();
            BindCore();
            BindFeatures();
            BindLegends();
            BindMisc();
            BindWorld();
            BindAdmin();
            BindCompanions();
            BindGroupsVoiceAndContainers();
            BindDualWieldAndGrid();
            BindBossBalance();
            BindShipsTalkMosskin();
            BindSieges();
            BindDiscordPosts();
            BindNewSkills();
            if (hadFile)
            {
                // The returned list names the settings that were set; they are logged only when
                // there are any.
                List<string> moved = ConfigSync.StartMissingAtVanilla(onDisk);
                if (moved.Count > 0)
                {
                    Log.LogInfo("New settings start at the game's own way: " + string.Join(", ", moved));
                }
            }
            // Both moves need the entries bound and run before the save, so their new values are
            // written in that same save.
            MoveEnchantKeysOffTransfer();
            MoveBossBalance();
            Config.SaveOnConfigSet = saveOnSet;
            // Writes every bound entry, including the ones new in this build, in a single pass.
            Config.Save();

            // Subscribed only after the start-up moves, so their changes are never queued. The
            // handler only collects changed entries; they are handled in Update.
            Config.SettingChanged += (sender, e) =>
            {
                if (e?.ChangedSetting != null)
                {
                    _changedSettings.Add(e.ChangedSetting);
                }
            };

            // Settings are bound and saved before any patch or part runs.
            PatchEach();
            StartParts();
            // PatchFailures holds the readable names gathered by PatchEach; they are listed in one
            // line when any class failed.
            Log.LogInfo("MidgardPlus 1.54.2 loaded" + (PatchFailures.Count > 0 ? ", but some parts could not hook into the game: " + string.Join("; ", PatchFailures) : "."));
        }

        /// <summary>"Section/Key" of every setting written in the file, read before binding.</summary>
        private static HashSet<string> ReadKeysOnDisk(string path)
        {
            // Ordinal, so "Section/Key" must match in case as well.
            HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
            if (!File.Exists(path))
            {
                // No file gives an empty set.
                return keys;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                // A "[Section]" line sets the section for the keys that follow. For example, "[2 -
                // Player]" then "Speed = 1.5" gives "2 - Player/Speed". Keys before any header get
                // the prefix "/".
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    // Lines starting with '#' were skipped above; the key is the trimmed text
                    // before the first '='.
                    keys.Add(section + "/" + line.Substring(0, line.IndexOf('=')).Trim());
                }
            }
            return keys;
        }

        /// <summary>Boss settings still at their earlier default move to the new one.</summary>
        private void MoveBossBalance()
        {
            // BossBalanceKeys, BossBalanceWas and BossBalanceNow are read with the same index, so
            // they must have the same length and order.
            for (int i = 0; i < BossBalanceKeys.Length; i++)
            {
                // Matches the key name in any section. ToList takes a snapshot of the keys before
                // any value is changed.
                foreach (ConfigDefinition def in Config.Keys.Where(k => k.Key == BossBalanceKeys[i]).ToList())
                {
                    // Only float entries are touched. Approximately allows for the value's round
                    // trip through file text. If the earlier default was 2 and the new one 1.5, an
                    // entry at 2 becomes 1.5, while one set to 3 stays at 3.
                    if (Config[def] is ConfigEntry<float> entry && Mathf.Approximately(entry.Value, BossBalanceWas[i]))
                    {
                        entry.Value = BossBalanceNow[i];
                        Log.LogInfo(BossBalanceKeys[i] + " was still at its earlier " + BossBalanceWas[i] + ", so it is now " + BossBalanceNow[i] + ".");
                    }
                }
            }
        }

        /// <summary>Each patch class on its own, so one that does not fit the game leaves the rest working.</summary>
        private static void PatchEach()
        {
            _harmony = new Harmony("midgardplus");
            foreach (Type type in typeof(Plugin).Assembly.GetTypes())
            {
                // Only types carrying [HarmonyPatch] themselves (inherit false) are hooked;
                // GetTypes also returns nested classes.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0)
                {
                    continue;
                }
                try
                {
                    // Hooks every patch method of this one class; an exception stops only this
                    // class.
                    _harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception ex)
                {
                    // PartPlainNames turns a class name into a readable one, falling back to the
                    // type name. GetBaseException reports the innermost cause.
                    string plain = PartPlainNames.TryGetValue(type.Name, out string p) ? p : type.Name;
                    PatchFailures.Add(plain);
                    Log.LogWarning("Could not hook " + plain + " into the game: " + ex.GetBaseException().Message);
                }
            }
        }

        /// <summary>The parts' own entry points that nothing else calls.</summary>
        private static void StartParts()
        {
            // Each entry point runs through Try in this fixed order, so one that throws is logged
            // and the later ones still start.
            Try(Content.CustomContent.Init, "custom content");
            Try(Content.OneFurnace.Init, "one furnace");
            Try(Patches.WorldPatches.Init, "world saves and day length");
            Try(Patches.VitalsPatches.Init, "vitals");
            Try(Patches.DurabilityPatches.Init, "durability");
            Try(Patches.GroundToolPatches.Init, "square ground tools");
            Try(Content.PilotSieges.Register, "siege test commands");
            Try(Content.VillageLife.RegisterCommand, "village command");
            Try(Content.ItemTuning.Init, "stack sizes and weights by kind");
            Try(Content.RecipeTuning.Init, "recipe changes");
        }

        private static void Try(Action start, string what)
        {
            try
            {
                start();
            }
            catch (Exception ex)
            {
                // Only the message is logged, without the stack trace.
                Log.LogWarning("Could not start " + what + ": " + ex.Message);
            }
        }

        /// <summary>The RPCs, once the routed RPC system of a session exists; again for each new session.</summary>
        private static void RegisterRpcs()
        {
            // Called every frame. It does nothing until a session's routed RPC system exists, and
            // nothing more once that instance is registered; a new instance causes registration
            // again.
            if (ZRoutedRpc.instance == null || ZRoutedRpc.instance == _rpcsFor)
            {
                return;
            }
            // Recorded before registering, so registration is tried once per instance even if a
            // later step throws.
            _rpcsFor = ZRoutedRpc.instance;
            // The settings handler is registered directly, while the others below go through Try
            // so that one failing part does not block the rest.
            ZRoutedRpc.instance.Register<ZPackage>(ConfigSync.RpcName, OnConfigPackage);
            Try(Content.GuildWards.RegisterRpcs, "guild wards");
            Try(RegisterMiscRpcs, "map markers");
            Try(Content.VillageLife.RegisterRpcs, "village command");
            Try(Content.AdminPanel.RegisterRpcs, "admin panel");
        }

        /// <summary>A package of settings from the server; the host never applies its own broadcast.</summary>
        private static void OnConfigPackage(long sender, ZPackage pkg)
        {
            // Ignored before ZNet exists and on the server, which sends these packages and never
            // receives its own.
            if (ZNet.instance == null || ZNet.instance.IsServer())
            {
                return;
            }
            // A package is applied only when ConfigSync judges that its sender is the server.
            if (ConfigSync.FromServer(sender))
            {
                ConfigSync.ApplyPackage(pkg);
            }
        }

        private void Update()
        {
            RegisterRpcs();
            // The queue is copied into _changedNow and cleared first. Changes raised while the
            // batch is handled then land in the next frame's batch instead of altering the list
            // being processed.
            if (_changedSettings.Count > 0)
            {
                _changedNow.Clear();
                _changedNow.AddRange(_changedSettings);
                _changedSettings.Clear();
                ConfigSync.RaiseLocalChange(_changedNow);
                // Only the server pushes settings to everyone, and not for a batch caused by its
                // own SavedSettings call.
                if (ZNet.instance != null && ZNet.instance.IsServer() && !_ownSave)
                {
                    ConfigSync.PushToEveryone();
                }
                // Cleared after every batch, whether or not it was used.
                _ownSave = false;
            }

            // Order each frame: the settings pump, each registered tick, then the step-aside,
            // diagnostics and add-on checks.
            Run(SettingsPump, SettingsPumpName);
            foreach (Action tick in Ticks)
            {
                // A null name makes Run report the failure by the tick's type name.
                Run(tick, null);
            }
            Run(StepAsideCheck, StepAsideName);
            Run(DiagnosticsCheck, DiagnosticsName);
            Run(AddonPump, AddonName);
        }

        /// <summary>One tick, kept apart: a type that fails is reported once by a readable name, then skipped.</summary>
        private static void Run(Action tick, string name)
        {
            if (tick == null)
            {
                return;
            }
            // Failures are keyed by the declaring type of the method. One throw therefore stops
            // every tick of that type, not just this one.
            Type owner = tick.Method.DeclaringType;
            if (BrokenTicks.Contains(owner))
            {
                return;
            }
            try
            {
                tick();
            }
            catch (Exception ex)
            {
                // The type stays stopped until the game restarts; the full exception is logged
                // this one time.
                BrokenTicks.Add(owner);
                Log.LogError("MidgardPlus stopped " + (name ?? owner.Name + " on its tick") + " after it failed: " + ex);
            }
        }
    }
}
