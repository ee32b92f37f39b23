using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus
{
    /// <summary>
    /// Makes the server's configuration rule the session.
    /// </summary>
    /// <remarks>
    /// A client told to use the server's values keeps them until it leaves, when its own values are restored.
    /// Anything reading a setting is told through <see cref="Changed"/> to read it again.
    /// </remarks>
    public static class ConfigSync
    {
        /// <summary>
        /// Upper bound, per frame, on re-applying settings after a local change.
        /// </summary>
        private const double SpreadBudgetMs = 4.0;

        // Set while the queued re-applications are running, so each one repeats only what the change was actually about.
        // A part that cannot work out which settings it reads ignores it.
        private static bool _onlyTouched;

        /// <summary>Register a setting which may follow the server's.</summary>
        internal static PlayerOption<T> RegisterOption<T>(ConfigEntry<T> entry, T vanilla)
        {
            PlayerOption<T> option = new PlayerOption<T>(entry, vanilla);
            Options.Add(option);
            // A key registered twice replaces the earlier one in the lookup, while the list keeps
            // both. Both are then sent and cleared, but only the later one receives values.
            OptionsByKey[((IPlayerOption) option).Key] = option;

            return option;
        }

        /// <summary>
        /// Whether the server should run the player's own options as well.
        /// </summary>
        internal static bool OptionsFollowServer =>
            RemoteSession && Plugin.ServerControlsPlayerOptions != null && Plugin.ServerControlsPlayerOptions.Value;

        /// <summary>Whether a configuration key is one of the player's own options.</summary>
        internal static bool IsOption(string key) => OptionsByKey.ContainsKey(key);

        /// <summary>The option's value in force, or null when the key is not one.</summary>
        internal static string OptionEffectiveValue(string key) =>
            OptionsByKey.TryGetValue(key, out IPlayerOption o) ? o.SerializeEffective() : null;

        /// <summary>The option's vanilla value, or null when the key is not one.</summary>
        internal static string OptionVanillaValue(string key) =>
            OptionsByKey.TryGetValue(key, out IPlayerOption o) ? o.SerializeVanilla() : null;

        /// <summary>How many of the player's own options are registered.</summary>
        public static int OptionCount => Options.Count;
        private static readonly List<IPlayerOption> Options = new List<IPlayerOption>();
        private static readonly Dictionary<string, IPlayerOption> OptionsByKey =
            new Dictionary<string, IPlayerOption>(StringComparer.Ordinal);

        /// <summary>Name of the rpc the server uses to send its configuration.</summary>
        internal const string RpcName = nameof(MidgardPlus) + "_" + nameof(ConfigSync);

        /// <summary>The version of MidgardPlus on the server this client is connected to.</summary>
        internal static string ServerVersion { get; private set; }

        /// <summary>How many of the server's settings this client does not recognise at all.</summary>
        public static int UnrecognisedCount { get; private set; }

        private static bool _toldOptions;
        private static bool _toldOlder;
        private static bool _toldNewer;

        /// <summary>How many settings are registered, whether or not they currently follow the server.</summary>
        public static int Count => Entries.Count;

        /// <summary>Whether the settings in force are the server's rather than this client's own.</summary>
        internal static bool RemoteSession { get; private set; }

        /// <summary>Whether this game decides the settings itself: no network session, or the server.</summary>
        public static bool IsAuthority => ZNet.instance == null || ZNet.instance.IsServer();

        /// <summary>
        /// Whether a setting is one of those which follow the server when there is one.
        /// </summary>
        internal static bool IsSynced(string key) => ByKey.ContainsKey(key);

        /// <summary>The value in force for a setting, or null when the key is not one.</summary>
        internal static string EffectiveValue(string key) =>
            ByKey.TryGetValue(key, out ISyncedEntry entry) ? entry.SerializeEffective() : null;

        /// <summary>The vanilla value of a setting, or null when the key is not one.</summary>
        internal static string VanillaValue(string key) =>
            ByKey.TryGetValue(key, out ISyncedEntry entry) ? entry.SerializeVanilla() : null;

        /// <summary>
        /// Leave a setting at its own value, whatever the server says, or stop doing so.
        /// </summary>
        internal static void SetStepAside(string key, bool on)
        {
            // A synchronised key takes the step-aside itself. Option and local-file keys are
            // accepted without effect and without a warning.
            if (ByKey.TryGetValue(key, out ISyncedEntry entry))
            {
                entry.SetStepAside(on);

                return;
            }

            // A key that names no setting at all is worth a warning.
            if (!OptionsByKey.ContainsKey(key) && !LocalKey(key))
            {
                Plugin.Log.LogWarning("Step aside names a setting MidgardPlus does not have: " + key);
            }
        }

        /// <summary>Whether a key is a setting the local file holds, whatever it changes.</summary>
        private static bool LocalKey(string key)
        {
            int at = key.IndexOf('/');

            // A key needs a non-empty block before the first slash. "/x" and "x" are never local
            // keys. Only the first slash splits, so "a/b/c" looks up block "a" with name "b/c".
            return at > 0 && Plugin.Settings != null &&
                   Plugin.Settings.ContainsKey(new ConfigDefinition(key.Substring(0, at), key.Substring(at + 1)));
        }

        private static readonly List<ISyncedEntry> Entries = new List<ISyncedEntry>();
        private static readonly Dictionary<string, ISyncedEntry> ByKey = new Dictionary<string, ISyncedEntry>(StringComparer.Ordinal);

        /// <summary>
        /// Settings whose local value differs from the server's.
        /// </summary>
        internal static IEnumerable<string> OverriddenKeys => OverriddenLocal.Keys;

        /// <summary>Whether a setting is one the server changed relative to this client's file.</summary>
        internal static bool IsOverridden(string key) => OverriddenLocal.ContainsKey(key);

        /// <summary>
        /// The value in use before the server's was applied, serialized, or null when no change needs reporting.
        /// </summary>
        internal static string OwnValue(string key) =>
            OverriddenLocal.TryGetValue(key, out string ours) ? ours : null;

        private static readonly List<string> Overridden = new List<string>();
        private static readonly Dictionary<string, string> OverriddenLocal = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>How many settings are overridden; see <see cref="OverriddenKeys"/>.</summary>
        public static int OverriddenCount => Overridden.Count;

        /// <summary>Those settings, named and with both values, for the launcher.</summary>
        public static string[] OverriddenSettings => Overridden.ToArray();

        /// <summary>Settings the server did not send, which therefore stay at vanilla.</summary>
        private static readonly List<string> Unconfirmed = new List<string>();

        /// <summary>How many settings were left at vanilla because the server is an older MidgardPlus.</summary>
        public static int UnconfirmedCount => Unconfirmed.Count;

        /// <summary>Register a setting, taking the value in its file as this client's own.</summary>
        internal static Synced<T> Register<T>(ConfigEntry<T> entry, T vanilla)
        {
            Synced<T> synced = new Synced<T>(entry, vanilla);
            string key = ((ISyncedEntry) synced).Key;
            // Registration order sets the order in the package and in the Unconfirmed list.
            Entries.Add(synced);
            ByKey[key] = synced;

            return synced;
        }

        /// <summary>
        /// Set every synchronised setting the file does not hold to its vanilla value, returning the names of those changed.
        /// </summary>
        internal static List<string> StartMissingAtVanilla(HashSet<string> onDisk)
        {
            List<string> changed = new List<string>();

            foreach (ISyncedEntry entry in Entries)
            {
                // Only a setting whose value actually changed is listed. A missing setting already
                // at vanilla leaves nothing to report.
                if (!onDisk.Contains(entry.Key) && entry.SetLocalToVanilla())
                {
                    changed.Add(ShortName(entry.Key));
                }
            }

            return changed;
        }

        /// <summary>The setting on its own, dropping the block it belongs to.</summary>
        private static string ShortName(string key)
        {
            // ShortName keeps everything after the first slash. For example, "World/Speed" becomes
            // "Speed", and a key without a slash is returned as it is.
            int at = key.IndexOf('/');

            return at < 0 ? key : key.Substring(at + 1);
        }

        /// <summary>
        /// Mark the session as remote as soon as a server is joined, so synchronised settings stay at vanilla until the
        /// server sends its own.
        /// </summary>
        internal static void BeginRemoteSession()
        {
            // Joining is idempotent. A second call does not clear Unconfirmed or notify
            // subscribers again.
            if (RemoteSession)
            {
                return;
            }

            RemoteSession = true;
            Unconfirmed.Clear();

            Plugin.Log.LogInfo("Joined a server, so MidgardPlus settings stay at vanilla until the server sends its own.");
            // Subscribers are told at once so they drop local values and read the vanilla ones
            // that stay in force until the server's package arrives.
            NotifyChanged();
        }

        /// <summary>
        /// Serialise every synchronised value in use and every player option value, tagged with this version.
        /// </summary>
        internal static ZPackage BuildPackage()
        {
            ZPackage pkg = new ZPackage();
            // The version written here must be the same literal ApplyPackage compares against and
            // the log lines quote. Otherwise every session reports a mismatch.
            pkg.Write("1.54.2");
            // The count covers settings and options together. The receiver looks up each key in
            // the options first, so it does not rely on which list a pair came from.
            pkg.Write(Entries.Count + Options.Count);

            foreach (ISyncedEntry entry in Entries)
            {
                pkg.Write(entry.Key);
                pkg.Write(entry.SerializeInUse());
            }

            foreach (IPlayerOption option in Options)
            {
                pkg.Write(option.Key);
                pkg.Write(option.SerializeLocal());
            }

            return pkg;
        }

        /// <summary>
        /// Whether a sender is the server this client is connected to, or the host itself.
        /// </summary>
        internal static bool FromServer(long sender)
        {
            if (ZNet.instance == null)
            {
                return false;
            }

            if (ZNet.instance.IsServer())
            {
                // On the host, its own routed calls carry its own id, so that counts as coming
                // from the server.
                return sender == ZNet.GetUID();
            }

            ZNetPeer server = ZNet.instance.GetServerPeer();
            // A client with no server peer yet accepts nothing.
            return server != null && sender == server.m_uid;
        }

        /// <summary>
        /// Take a configuration sent by the server.
        /// </summary>
        internal static void ApplyPackage(ZPackage pkg)
        {
            if (pkg == null)
            {
                return;
            }

            // Reading starts from the first field whatever position the package was left at. The
            // order read here must match BuildPackage: version, count, then key and value pairs.
            pkg.SetPos(0);
            string version = pkg.ReadString();
            ServerVersion = version;

            if (version != "1.54.2")
            {
                Plugin.Log.LogWarning("Server runs MidgardPlus " + version + " but this client runs 1.54.2" +
                                      ". Applying the settings it sent; update if anything looks wrong.");
            }

            // This is set even when the server's version differs, so a mismatched server still
            // rules the session.
            RemoteSession = true;

            int count = pkg.ReadInt();
            int applied = 0;
            int unrecognised = 0;
            // Each package replaces the previous report. A second send from the server lists only
            // what differs under the new values.
            Overridden.Clear();
            OverriddenLocal.Clear();

            // Server values for options are cleared first, so an option the server does not name goes back to the player's own.
            foreach (IPlayerOption option in Options)
            {
                option.ClearServerValue();
            }

            for (int i = 0; i < count; i++)
            {
                string key = pkg.ReadString();
                string raw = pkg.ReadString();

                // The player's own options are checked before the synchronised settings.
                if (OptionsByKey.TryGetValue(key, out IPlayerOption option))
                {
                    option.ApplyServerValue(raw);
                    continue;
                }

                if (!ByKey.TryGetValue(key, out ISyncedEntry entry))
                {
                    unrecognised++;
                    continue;
                }

                // This client's own value, read before the server's replaces it; only a value that differs is reported.
                string ours = null;

                // A local value that cannot be serialised is left null, so that setting is applied
                // but never reported as overridden.
                try
                {
                    ours = entry.SerializeLocal();
                }
                catch (Exception)
                {
                    ours = null;
                }

                // The local value must be read before this call, because afterwards the value in
                // use is the server's.
                entry.ApplyServerValue(raw);
                applied++;

                // Values are compared as serialised text, ordinally. Two spellings of the same
                // number, such as "1.5" and "1.50", count as different.
                if (ours != null && !string.Equals(ours, raw, StringComparison.Ordinal))
                {
                    Overridden.Add(key + ": the server says " + raw + ", yours says " + ours);
                    OverriddenLocal[key] = ours;
                }
            }

            UnrecognisedCount = unrecognised;

            Unconfirmed.Clear();

            // This runs after the loop, so a setting counts as unconfirmed only if no key in the
            // whole package supplied it.
            foreach (ISyncedEntry entry in Entries)
            {
                if (!entry.HasServerValue)
                {
                    Unconfirmed.Add(ShortName(entry.Key));
                }
            }

            NotifyChanged();
            Plugin.Log.LogInfo("Applied " + applied + " settings from the server" +
                               (unrecognised > 0 ? " (" + unrecognised + " unrecognised, ignored)" : "") + ".");

            // Once a session.
            if (OptionsFollowServer && !_toldOptions)
            {
                _toldOptions = true;
                Plugin.Log.LogInfo("The server controls player options: " + Options.Count +
                                   " of your own settings follow the server while you are connected.");
                Content.ServerSettingsNotice.TellOptions(Player.m_localPlayer);
            }

            // Once a session: it is about this client's own version rather than anything the server does.
            if (Unconfirmed.Count > 0 && !_toldOlder)
            {
                _toldOlder = true;
                Plugin.Log.LogWarning("The server runs an older MidgardPlus, so " + Unconfirmed.Count +
                                      " newer settings stay at vanilla: " + string.Join(", ", Unconfirmed.ToArray()) + ".");
                Content.ServerSettingsNotice.TellOlder(Player.m_localPlayer);
            }

            // Once a session.
            if (unrecognised > 0 && !_toldNewer)
            {
                _toldNewer = true;
                Plugin.Log.LogWarning("The server runs MidgardPlus " + version + " and this game runs " +
                                      "1.54.2, so " + unrecognised + " of the server's settings are " +
                                      "unknown here and what they do stays off for this player. Updating MidgardPlus to " +
                                      "the server's version fixes it.");
                Content.ServerSettingsNotice.TellNewer(Player.m_localPlayer);
            }

            // This is logged on every package, not once a session, because the list can change
            // with each send.
            if (Overridden.Count > 0)
            {
                Plugin.Log.LogWarning("This server sets " + Overridden.Count + " MidgardPlus setting(s) differently " +
                                      "from yours. On a server the host's settings are the ones in force and your own " +
                                      "are ignored, so changing these in the launcher or the configuration manager " +
                                      "will look like it does nothing until you leave. This is not another mod " +
                                      "interfering.");
                foreach (string entry in Overridden)
                {
                    Plugin.Log.LogWarning("  " + entry);
                }
            }
        }

        /// <summary>
        /// Send the current configuration to every connected player.
        /// </summary>
        internal static void PushToEveryone()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                return;
            }

            // With nobody connected there is nothing to send, and no log line is written.
            int peers = ZNet.instance.GetPeers().Count;

            if (peers == 0)
            {
                return;
            }

            // The package is built fresh on each push, so it carries the values in use at this
            // moment.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, BuildPackage());
            Plugin.Log.LogInfo("Sent the new settings to " + peers + " connected player(s).");
        }

        /// <summary>
        /// Put every synchronised setting back to the value it had in this client's own configuration, and say so.
        /// </summary>
        internal static void ClearServerValues()
        {
            bool wasSynced = false;

            // wasSynced ends true exactly when at least one setting is registered. With none,
            // leaving a server logs nothing and notifies nobody.
            foreach (ISyncedEntry entry in Entries)
            {
                entry.ClearServerValue();
                wasSynced = true;
            }

            foreach (IPlayerOption option in Options)
            {
                option.ClearServerValue();
            }

            // The notice flags are reset here, so the next server joined gets its notices again.
            RemoteSession = false;
            _toldOlder = false;
            _toldNewer = false;
            _toldOptions = false;
            ServerVersion = null;
            UnrecognisedCount = 0;
            Unconfirmed.Clear();
            Overridden.Clear();
            OverriddenLocal.Clear();
            Content.ServerSettingsNotice.Reset();

            if (wasSynced)
            {
                Plugin.Log.LogInfo("Reverted to local MidgardPlus settings; your own values are in force again.");
            }

            if (wasSynced)
            {
                NotifyChanged();
            }
        }

        /// <summary>
        /// Raise <see cref="Changed"/> for a value changed by the player themselves.
        /// </summary>
        internal static void RaiseLocalChange()
        {
            NotifyChanged();
        }

        /// <summary>
        /// Raise <see cref="Changed"/> for a change the player made themselves, named by the setting or settings it is.
        /// </summary>
        /// <remarks>
        /// The subscribers are queued and run over several frames by <see cref="Pump"/>; while they run,
        /// <see cref="Touches(ConfigEntryBase)"/> tells each one whether the change concerns it.
        /// </remarks>
        internal static void RaiseLocalChange(ICollection<ConfigEntryBase> changed)
        {
            // No named entries means the scope is unknown, so every subscriber runs in full right
            // away instead of being queued.
            if (changed == null || changed.Count == 0)
            {
                NotifyChanged();

                return;
            }

            // The invocation list is a snapshot. A subscriber added after this point is not in the
            // queue and runs only on a later change.
            var invocations = Changed?.GetInvocationList();

            // With no subscribers nothing is queued, and Touched is left untouched.
            if (invocations == null)
            {
                return;
            }

            foreach (ConfigEntryBase entry in changed)
            {
                if (entry != null)
                {
                    Touched.Add(entry);
                }
            }

            // Accumulated time is reset only when no queue is in progress. A change arriving
            // mid-queue keeps the milliseconds already spent, so the final timing line covers both
            // changes.
            if (_queue == null)
            {
                _queueMs = 0.0;
            }

            // The queue restarts from the first subscriber on each new change. Touched keeps the
            // entries of both changes, so the restarted pass also redoes whatever the interrupted
            // pass had not reached.
            _queue = invocations;
            _queueAt = 0;
        }

        private static readonly HashSet<ConfigEntryBase> Touched = new HashSet<ConfigEntryBase>();

        /// <summary>Whether queued re-applications are still being run over frames.</summary>
        internal static bool Pumping => _queue != null;

        /// <summary>Whether the current re-application needs to redo this part.</summary>
        /// <remarks>
        /// Unscoped outside one, so anything else raising <see cref="Changed"/> still touches everything.
        /// </remarks>
        internal static bool Touches(ConfigEntryBase one)
        {
            // Outside Pump every part is touched. Inside it a null entry is never touched, so a
            // part with no entry is skipped in a scoped pass.
            return !_onlyTouched || (one != null && Touched.Contains(one));
        }

        /// <summary>Touches for a part that reads two settings.</summary>
        internal static bool Touches(ConfigEntryBase one, ConfigEntryBase two)
        {
            // Either entry being touched is enough. Nulls are ignored one by one.
            return !_onlyTouched || (one != null && Touched.Contains(one)) || (two != null && Touched.Contains(two));
        }

        /// <summary>Touches for a <see cref="Synced{T}"/>'s entry.</summary>
        internal static bool Touches<T>(Synced<T> one)
        {
            // A null Synced gives a null entry, which is untouched inside Pump and touched outside
            // it.
            return Touches(one?.Entry);
        }

        /// <summary>Touches for a player option's handler, which has its own entry rather than a <see cref="Synced{T}"/>'s.</summary>
        internal static bool Touches<T>(PlayerOption<T> one)
        {
            return Touches(one?.Entry);
        }

        private static System.Delegate[] _queue;
        private static int _queueAt;
        private static double _queueMs;

        /// <summary>
        /// Re-apply queued settings, no more than the budget before returning, leaving the queue in place.
        /// </summary>
        /// <remarks>
        /// Reading <see cref="Timing.On"/> here rather than capturing it when the queue was set, because turning timing off
        /// part way through should stop the measurement rather than carry it to the end.
        /// </remarks>
        internal static void Pump()
        {
            System.Delegate[] queue = _queue;

            if (queue == null)
            {
                return;
            }

            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            bool timed = Timing.On;

            _onlyTouched = true;

            try
            {
                // Comparing against the captured array stops the loop at once if a subscriber
                // raises another change. NotifyChanged sets _queue to null, and RaiseLocalChange
                // swaps in a new array. Either way the rest of this array must not run.
                while (_queue == queue && _queueAt < queue.Length)
                {
                    // The index moves past the subscriber before it runs. A subscriber that throws
                    // is therefore not retried, and after the budget break the next Pump resumes
                    // at the following one.
                    System.Delegate invocation = queue[_queueAt++];
                    long part = timed ? Timing.Start() : 0L;

                    try
                    {
                        ((System.Action) invocation)();
                    }
                    catch (System.Exception ex)
                    {
                        Plugin.Log.LogError("Error re-applying settings in " + (invocation.Method.DeclaringType?.Name ?? "something") + ": " + ex);
                    }

                    if (part != 0L)
                    {
                        Timing.Stop(part, (invocation.Method.DeclaringType?.Name ?? "something") + "." + invocation.Method.Name + " after a settings change");
                    }

                    // The budget is checked only after a subscriber has finished. So every Pump
                    // runs at least one, and a single slow subscriber can take a frame well past
                    // the 4 ms.
                    if (Timing.Since(start) >= SpreadBudgetMs)
                    {
                        break;
                    }
                }
            }
            finally
            {
                // Off again, so a change raised outside Pump reaches every part.
                _onlyTouched = false;
            }

            // The time is not added and the queue is not finished when it was replaced, because
            // the replacing change now owns the counter and Touched.
            if (_queue != queue)
            {
                // Another change replaced or cancelled this queue while it was running.
                return;
            }

            // The total grows frame by frame. For example, three frames of 4.2, 4.1 and 1.3 ms are
            // reported as 10 ms.
            _queueMs += Timing.Since(start);

            if (_queueAt < queue.Length)
            {
                return;
            }

            _queue = null;

            // Touched is cleared only once the whole queue has run. Touches answers the same way
            // on every frame of a spread-out pass.
            int n = Touched.Count;
            Touched.Clear();

            if (timed)
            {
                Plugin.Log.LogInfo("Timing: " + n + " setting(s) changed, so " + queue.Length +
                                   " parts of MidgardPlus re-applied them in " + Math.Round(_queueMs) + " ms, " +
                                   "spread over frames so no single frame waits on them all.");
            }
        }

        /// <summary>
        /// Run all <see cref="Changed"/> subscribers now, without spreading them over frames.
        /// </summary>
        /// <remarks>
        /// A queue still in progress is abandoned, since every subscriber runs in full here.
        /// </remarks>
        private static void NotifyChanged()
        {
            // An immediate full pass covers everything a pending queue would have done. The queue
            // and its touched entries are dropped so they are not run a second time.
            if (_queue != null)
            {
                _queue = null;
                Touched.Clear();
            }

            // Restored afterwards, because a throw out of the loop below would otherwise leave every later change scoped
            // to whatever the last one touched.
            bool wasScoped = _onlyTouched;
            _onlyTouched = false;

            try
            {
                NotifyAll();
            }
            finally
            {
                _onlyTouched = wasScoped;
            }
        }

        /// <summary>One immediate pass over every subscriber, timed per subscriber when timing is switched on.</summary>
        private static void NotifyAll()
        {
            // The delegate is copied once so the null check and the loops see the same subscribers
            // even if one of them subscribes or unsubscribes.
            System.Action changed = Changed;

            if (changed == null)
            {
                return;
            }

            if (!Timing.On)
            {
                foreach (System.Delegate invocation in changed.GetInvocationList())
                {
                    try
                    {
                        ((System.Action) invocation)();
                    }
                    catch (System.Exception ex)
                    {
                        Plugin.Log.LogError("Error re-applying settings in " + (invocation.Method.DeclaringType?.Name ?? "something") + ": " + ex);
                    }
                }

                return;
            }

            // One line per subscriber, so the measurement shows which part the change was spent on.
            long all = Timing.Start();

            foreach (System.Delegate invocation in changed.GetInvocationList())
            {
                long part = Timing.Start();

                try
                {
                    ((System.Action) invocation)();
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogError("Error re-applying settings: " + ex);
                }

                Timing.Stop(part, (invocation.Method.DeclaringType?.Name ?? "something") + "." + invocation.Method.Name + " after a settings change");
            }

            Plugin.Log.LogInfo("Timing: settings changed, so " + changed.GetInvocationList().Length +
                               " parts of MidgardPlus re-applied them in " + Math.Round(Timing.Since(all)) + " ms.");
        }

        /// <summary>
        /// Something changed the configuration for the session, whoever changed it.
        /// </summary>
        /// <remarks>
        /// Raised both when the server's values are applied and when they are removed, since the point is that anything
        /// reading a setting must be told to read it again rather than keeping what it found the first time.
        /// </remarks>
        public static event System.Action Changed;

        /// <summary>A player option as the synchronisation sees it.</summary>
        internal interface IPlayerOption
        {
            string Key { get; }

            string SerializeLocal();

            string SerializeEffective();

            string SerializeVanilla();

            void ApplyServerValue(string raw);

            void ClearServerValue();
        }

        /// <summary>A synchronised setting as the synchronisation sees it.</summary>
        internal interface ISyncedEntry
        {
            string Key { get; }

            bool HasServerValue { get; }

            string SerializeLocal();

            string SerializeEffective();

            string SerializeInUse();

            string SerializeVanilla();

            bool SetLocalToVanilla();

            void ApplyServerValue(string raw);

            void ClearServerValue();

            void SetStepAside(bool on);
        }
    }

    /// <summary>
    /// Containers which exist in the world right now.
    /// </summary>
    /// <remarks>
    /// Each container is added as it wakes. A destroyed one compares equal to null, so those are dropped whenever the
    /// live ones are asked for.
    /// </remarks>
    internal static class ContainerRegistry
    {
        private static readonly HashSet<Container> All = new HashSet<Container>();

        /// <summary>How many are in the registry, counting any which have ended and not yet been dropped.</summary>
        internal static int Count => All.Count;

        /// <summary>Start tracking one.</summary>
        internal static void Add(Container container)
        {
            // A destroyed object passed in is not added.
            if (container != null)
            {
                All.Add(container);
            }
        }

        /// <summary>The live ones, dropping any which have ended since the last time somebody asked.</summary>
        internal static IEnumerable<Container> Live()
        {
            // Dead containers are collected first and removed afterwards, because a HashSet cannot
            // be changed while it is being enumerated.
            Gone.Clear();

            foreach (Container container in All)
            {
                // Unity's overloaded equality makes a destroyed container compare equal to null
                // even though the reference is still held.
                if (container == null)
                {
                    Gone.Add(container);
                }
            }

            foreach (Container gone in Gone)
            {
                All.Remove(gone);
            }

            // The set itself is returned, not a copy. A container waking while a caller enumerates
            // it changes the set under that enumeration.
            return All;
        }

        private static readonly List<Container> Gone = new List<Container>();
    }

    /// <summary>Add a container to the registry as it comes to life.</summary>
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerRegistryPatch
    {
        private static void Postfix(Container __instance)
        {
            // Postfix runs after Awake, so each container is registered once its own setup has
            // run.
            ContainerRegistry.Add(__instance);
        }
    }
}
