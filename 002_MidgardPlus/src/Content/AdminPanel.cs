/*
 * Declares much of the shared static state for the admin panel, and implements the admin change
 * log that records setting changes and typed commands. Changes and commands are turned into single
 * pipe-separated lines, cleaned and masked, then appended to a log file under the BepInEx root.
 * That file is rotated into a single old copy once it passes a size cap. The server reads the
 * newest lines back directly, and it serves them over a routed rpc to clients that are admins
 * allowed to use the panel, with a per-sender cooldown. The Audit tab asks for the log, then
 * filters, searches and draws each line as a card with coloured tags. A movable shell frame shared
 * by the barracks and loadout windows is also built here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Timers;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Jotunn.Managers;

namespace MidgardPlus.Content
{
    internal static partial class AdminPanel
    {
        /// <summary>
        /// Marks the plugin's own settings in audit lines; AuditValue reads an empty guid or this
        /// word from Plugin.Settings instead of another mod's file.
        /// </summary>
        private const string OursWord = "midgardplus";
        private const string LegendLine = "midgardplus legend";
        private const string LegendTestLine = "midgardplus legend test";

        private const int ListLimit = 150;
        private const float Width = 1100f;
        /// <summary>
        /// Besides the panel size, Shell passes this height to PanelScale as the reference height
        /// for the barracks and loadout frames.
        /// </summary>
        private const float Height = 760f;
        private const string AllOrigins = "All mods";
        private const string AllTypes = "All types";
        private const string OtherMods = "Other mods";

		private static Sprite _round;
		private static Sprite _ring;
		private static Sprite _pill;
		private static Sprite _pillRing;
		private static Sprite _hairline;
		private static Sprite _glow;

		private static GameObject _panel;
		private static RectTransform _body;
		private static Text _status;
		private static RectTransform _content;
		private static GameObject _picker;
		private static Action _later;
		private static float _laterAt;
		private static string _picked;
		private static string _pickedLabel;
		private static Text _pickedText;
		private static InputField _amount;
		private static InputField _level;
		private const int PlainTopQuality = 4;
		private static ItemInfo _pickedItem;

		// Item and creature lists are built from game data, so both are rebuilt only when the
		// data behind them changes and never again until then.
		private static List<ItemInfo> _items;
		private static ObjectDB _itemsFrom;
		private static int _itemsCount;
		private static List<KeyValuePair<string, string>> _creatures;
		private static ZNetScene _creaturesFrom;
		private static int _creaturesCount;

		private static Button _originButton;
		private static Button _typeButton;
		private static Image _detailIcon;
		private static Text _detailName;
		private static Text _detailSub;
		private static Text _detailDesc;
		private static Text _detailStats;
		private static Button[] _qualityButtons;
		private static InputField _quantityField;
		private static RectTransform _modList;
		private static RectTransform _entryList;
		private static ScrollRect _entryScroll;
		private static Text _describe;

		private static Font _bodyFont;
		private static Font _headFont;
		private static bool _toldYoursOnly;
		private static bool _yoursOnly;
		private static bool _holding;
		private static List<ModConfig> _modsCache;
		private static bool _rowsHooked;
		private static AdminPanel.GuidePage _guidePage;
		private static RectTransform _mapBox;
		private static bool _mapHooked;
		private static Button[] _navButtons;
		private static Button[] _leafButtons;
		private static Tab[] _leafTabs;
		private static RectTransform _leafRow;

        private const int SuggestionsShown = 8;
        private const int FoundShown = 12;
        private static InputField _commandField;
        private static RectTransform _suggestRow;
        private static Text _usageText;
        private static bool _paletteFocus;
        private static RectTransform _commandHead;
        private static RectTransform _commandFound;
        private static RectTransform _commandRest;

		private static string _confirm;
		private static float _confirmUntil;
		private static bool _playersAsked;

		internal const string PresetRpc = "MidgardPlus_AdminPreset";
		private const int PresetLimit = 20;
		private const int PresetUndoLimit = 5;
		private const int PresetNameLimit = 60;
		private const int PresetMost = 3000;

		private const float MinWidth = 820f;
		private const float MinHeight = 640f;
		private const string SizePrefix = "MidgardPlus_AdminPanelSize_";
		private static string _sizeOwner;

		private static int _built;
		private static int _left;
		private static Dictionary<string, SettingRow> _ourRows;
		private static RectTransform _jumpCard;
		private static DescribeBox _describeBox;
		private static bool _simpleView;
		private static RectTransform _chipRow;
		private static RectTransform _siegeBox;
		private static bool _siegeHooked;

		private const string CatAll = "admin_cat_all";
		private const string CatCreatures = "admin_cat_creatures";
		private const string CatBosses = "admin_cat_bosses";
		private const string CatItems = "admin_cat_items";
		private const string CatPieces = "admin_cat_pieces";
		private const string CatEffects = "admin_cat_effects";
		private const string CatOther = "admin_cat_other";
		private const string AllFactions = "admin_faction_all";

		private static int _itemSort, _spawnSort, _rarity;
		private static Button _rarityButton;
		private static bool _tamed;
		private static int _trait;

		private static List<SpawnInfo> _spawnIndex;
		private static ZNetScene _spawnFrom;
		private static int _spawnCount;

		private const float WindFloor = 0.05f;
		private const float WindCeiling = 1f;
		private static Button _weatherButton;

		private const float BarrWidth = 900f;
		private const float LoutWidth = 940f;
		private const int LoutPerPage = 8;
		private const float BarrReach = 7f;
		private const float LoutReach = 14f;
		private static GameObject _barr;
		private static CompanionBarracksPiece _barrHouse;
		private static Text _barrHead;
		private static RectTransform _barrList;
		private static RectTransform _barrDetail;
		private static ScrollRect _barrScroller;
		private static CompanionBarracks.Listing _barrData;
		private static string _barrShown;
		private static float _barrAskAt;
		private static InputField _barrRename;
		private static Button _barrDismiss;
		private static Text _barrInfo;
		private static GameObject _lout;
		private static Character _loutBody;
		private static CompanionBarracksPiece _loutHouse;
		private static RectTransform _loutContent;
		private static Text _loutTitle;
		private static string _loutSign;
		private static float _loutCheckAt;
		private static float _loutClaimAt;
		private static int _loutPage;

		private static Action<string> _captureDone;
		private static Action _captureCancel;
		private static Type _captureType;
		private static float _captureSince;
		private static KeyCode[] _captureKeys;

        // ---- Admin change log ------------------------------------------------------------
        // Who changed what, with each setting's value from and toward. It lives in the
        // BepInEx folder, and it is shown back to admins only, at most once every two
        // seconds per peer, over routed rpcs.
        internal const string AuditRequestRpc = "MidgardPlus_AdminLogRequest";
        /// <summary>
        /// The reply holds the state as an int, then a line count, then that many strings, in the
        /// order OnAuditResult reads them.
        /// </summary>
        internal const string AuditResultRpc = "MidgardPlus_AdminLogResult";
        private const string AuditFileName = "midgardplus-admin-changes.log";
        /// <summary>
        /// Rotation deletes any earlier old file before moving, so only one older generation is
        /// ever kept.
        /// </summary>
        private const string AuditOldFileName = "midgardplus-admin-changes.old.log";
        /// <summary>
        /// Caps the lines shown: AuditTail takes at most this many, and a client reads no more than
        /// this many even if the count sent is larger.
        /// </summary>
        private const int AuditShown = 150;
        /// <summary>
        /// Each line read back is cut to this many characters before masking.
        /// </summary>
        private const int AuditLineLimit = 600;
        /// <summary>
        /// 1024 * 1024 = 1,048,576 bytes; the size is checked before each append, so the file can
        /// pass the cap by one line before it rotates.
        /// </summary>
        private const long AuditMaxBytes = 1024L * 1024L;
        /// <summary>
        /// Seconds, used both by the server per sender and by the client before it sends another
        /// request.
        /// </summary>
        private const float AuditCooldown = 2f;
        /// <summary>
        /// Sent as the first int of the reply; FillAudit shows a note for the refused and off
        /// states instead of lines.
        /// </summary>
        private const int AuditReady = 0, AuditIsOff = 1, AuditRefusedState = 2;

		/// <summary>
		/// Holds one of AuditReady, AuditIsOff or AuditRefusedState, from a local read or from the
		/// server's reply.
		/// </summary>
		private static int _auditState;

		/// <summary>
		/// Null means a request is in flight, and FillAudit shows the asking note until a reply or
		/// local read fills it.
		/// </summary>
		private static List<string> _auditLines;

		/// <summary>
		/// Indexes AuditFilters; AuditKeep treats 0 as no filter, 1 as changes only, 2 as commands
		/// only and 3 as refused only.
		/// </summary>
		private static int _auditFilter;

		/// <summary>
		/// Thin wrappers that let other classes name and identify a peer the same way the audit
		/// lines do.
		/// </summary>
		internal static string PeerName(long sender) { return AuditPeerName(sender); }
		internal static string PeerId(long sender) {
			// An unknown full id comes back as an empty string rather than null.
			return AdminLock.FullId(HostOf(sender)) ?? "";
		}
		internal static string PeerHost(long sender) { return HostOf(sender); }
		internal static string PeerHostByUid(long uid) { return HostOf(uid); }
		internal static string LocalName() { return AuditLocalName(); }

		// A typed command as an audit line: who, their id, the line as typed, and what came
		// back.
		internal static void AuditCommand(string who, string id, string line, string result, string mark) {
			if (!AuditOn) return;
			// Invariant culture keeps the stamp in the same form whatever the machine's locale.
			string stamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC";
			// The line keeps the same field count as a setting change, with "command" where the
			// guid goes; that is how FillAudit and AuditKeep tell the two apart. An empty mark is
			// written as "cmd".
			AuditWrite(stamp + " | " + AuditClean(who) + " (" + AuditClean(string.IsNullOrEmpty(id) ? "no id" : id)
				+ ") | command | " + AuditClean(line) + " | " + AuditClean(result) + " | " + AuditClean(string.IsNullOrEmpty(mark) ? "cmd" : mark));
		}

		/// <summary>
		/// Logging counts as on while the setting is not yet bound, so nothing is skipped before
		/// the config is loaded.
		/// </summary>
		private static bool AuditOn { get { return Plugin.AdminChangeLog == null || Plugin.AdminChangeLog.Value; } }
        private static string AuditPath { get { return Path.Combine(Paths.BepInExRootPath, AuditFileName); } }
        private static string AuditOldPath { get { return Path.Combine(Paths.BepInExRootPath, AuditOldFileName); } }

        // What a setting holds right now, whoever owns it. A missing file or a renamed
        // definition reads as (none), which is the truth: that is what was there to change.
        private static string AuditValue(string guid, string section, string key) {
            try {
                // Any exception while reading, such as a malformed section or key, also yields
                // "(none)".
                ConfigFile file = string.IsNullOrEmpty(guid) || guid == OursWord ? Plugin.Settings : FileOf(guid);
                ConfigDefinition definition = new ConfigDefinition(section, key);
                if (file == null || !file.ContainsKey(definition)) return "(none)";
                return file[definition].GetSerializedValue();
            } catch (Exception) { return "(none)"; }
        }

		// A set that arrived, with the value as the host believes it is after the write.
		private static void AuditRemote(long sender, string guid, string section, string key, string before) {
			// The caller supplies the value from before the write, and the value after is read
			// back here, so the line shows the host's real result.
			string after = AuditValue(guid, section, key);
			AuditRecord(AuditPeerName(sender), AdminLock.FullId(HostOf(sender)), guid, section, key, before, after, RemoteSecret(guid, section, key, after), null);
		}

		// A set that was turned away, marked so it stands out next to the changes.
		private static void AuditRefused(long sender, string guid, string section, string key, string value, string reason) {
			string after = AuditValue(guid, section, key);
			// The before column holds the value still in place and the after column holds the
			// rejected value, so the line reads current -> requested. It is hidden if either one
			// looks secret.
			bool secret = RemoteSecret(guid, section, key, value) || RemoteSecret(guid, section, key, after);
			AuditRecord(AuditPeerName(sender), AdminLock.FullId(HostOf(sender)), guid, section, key, after, value, secret, "REFUSED: " + reason);
		}

		// A change made here without an rpc, recorded with the value the config now holds.
		// A client connected to a server leaves the record to the server.
		private static void AuditLocal(SettingRow row, string before) {
			if (row == null || row.Definition == null) return;
			if (ZNet.instance != null && !ZNet.instance.IsServer()) return;
			// Own settings are recorded under OursWord, so AuditValue reads them from
			// Plugin.Settings.
			string guid = row.Mod.Ours ? OursWord : row.Mod.Guid;
			string section = row.Definition.Section, key = row.Definition.Key;
			string after = AuditValue(guid, section, key);
			// A value is hidden when the row itself is secret, or when the old or new value looks
			// secret.
			bool secret = row.Secret || RemoteSecret(guid, section, key, before) || RemoteSecret(guid, section, key, after);
			AuditRecord(AuditLocalName(), AdminLock.LocalFullId(), guid, section, key, before, after, secret, "local");
		}

        private static string AuditPeerName(long sender) {
            // Falls back to "peer " plus the sender id when the peer is unknown or has no name.
            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            return peer == null || string.IsNullOrEmpty(peer.m_playerName) ? "peer " + sender : peer.m_playerName;
        }

		/// <summary>
		/// Tries the local player's name, then "server console" on a dedicated server, and falls
		/// back to "host", including when a lookup throws.
		/// </summary>
		private static string AuditLocalName() {
			try {
				if (Player.m_localPlayer != null) return Player.m_localPlayer.GetPlayerName();
				if (ZNet.instance != null && ZNet.instance.IsDedicated()) return "server console";
			} catch (Exception) { }
			return "host";
		}

        private static void AuditRecord(string who, string id, string guid, string section, string key,
			string before, string after, bool secret, string mark) {
            if (!AuditOn) return;
            string time = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC";
            // For example, an own setting changed from 5 to 10 on a host with no id becomes: time
            // | who (no id) | midgardplus | Section / Key | 5 -> 10 | local.
            string line = time + " | " + AuditClean(who) + " (" + AuditClean(string.IsNullOrEmpty(id) ? "no id" : id) + ")"
                + " | " + AuditClean(string.IsNullOrEmpty(guid) ? OursWord : guid) + " | " + AuditClean(section) + " / " + AuditClean(key)
                + " | " + AuditShownValue(before, secret) + " -> " + AuditShownValue(after, secret);
            // Without a mark the line has five fields, and FillAudit then reads its marks as
            // empty.
            if (!string.IsNullOrEmpty(mark)) line += " | " + AuditClean(mark);
            AuditWrite(line);
		}

        // Anything secret prints as "(hidden)", whether the caller marked it or its value
        // looks like one.
        private static string AuditShownValue(string value, bool secret) {
            // The secret check sees the raw value before cleaning. An empty value prints as two
            // quotes so it stays distinct from a missing one.
            if (secret || HiddenValues.ValueLooksSecret(value)) return "(hidden)";
            string clean = AuditClean(value);
            return clean.Length == 0 ? "\"\"" : clean;
        }

        private static string AuditClean(string text) {
            // CR and LF become spaces so a record stays on one line, and '|' becomes '/' so text
            // can never add a field separator. A 250 character value ends up as its first 200
            // characters plus "...".
            string clean = HiddenValues.Mask((text ?? "").Replace('\r', ' ').Replace('\n', ' ').Replace('|', '/'));
            return clean.Length > 200 ? clean.Substring(0, 200) + "..." : clean;
        }

        private static void AuditWrite(string line) {
            try {
                // The same lock guards AuditTail, so a read never sees the file halfway through
                // rotation or an append.
                lock (AuditFileLock) {
                    string path = AuditPath;
                    FileInfo info = new FileInfo(path);
                    // When the file is over the cap, it becomes the old file and the append below
                    // starts a new one.
                    if (info.Exists && info.Length > AuditMaxBytes) {
                        string old = AuditOldPath;
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(path, old);
                    }
                    // UTF-8 without a byte order mark, so a new file starts directly with the
                    // first line.
                    File.AppendAllText(path, line + "\n", new UTF8Encoding(false));
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not write the admin change log: " + ex.Message); }
        }

        private const int SettingPage = 60;

        private static ScrollRect _scroller;
        private static GameObject _focusWanted;
        private static bool _changedOnly;
        internal const string SetRpc = "MidgardPlus_AdminSet2";
        internal const string OldSetRpc = "MidgardPlus_AdminSet";
        private const int RequestsPerWindow = 8;
        /// <summary>
        /// One tick is 100 ns, so 10,000,000 ticks are one second and the window is 10 seconds for
        /// up to RequestsPerWindow requests.
        /// </summary>
        private const long RequestWindowTicks = 10000000L * 10;
        private static bool _adminCheckBroken;
        internal const string SetResultRpc = "MidgardPlus_AdminSetResult";

        private static void BuildAudit() {
            // The top bar is 38 high; the scroll area below starts 48 down, leaving a 10 unit gap
            // under it.
            RectTransform bar = TopBar(38f);
            Sized(MakeButton(bar, Loc.T("audit_back"), false, () => { Open(Tab.Settings); }), 170f, 38f, 0f);
            InputField search = CreateInputField(bar, Loc.T("audit_search"), InputField.ContentType.Standard, _auditSearch, null);
            Sized(search, 0f, 38f, 1f);
            Squeeze(search, 140f);
            // A null value counts as empty, and the redraw goes through Later rather than running
            // inside the listener.
            search.onValueChanged.AddListener(value => { _auditSearch = value ?? ""; Later(() => { FillAudit(); }); });
            Button filter = MakeButton(bar, Loc.T(AuditFilters[_auditFilter]), _auditFilter > 0, null);
			Sized(filter, 150f, 38f, 0f);
            Squeeze(filter, 100f);
			filter.onClick.AddListener(() => {
				ShowPicker(filter.transform as RectTransform, AuditFilters, AuditFilters[_auditFilter],
					pick => {
						// A pick not found in AuditFilters gives IndexOf -1, which Mathf.Max turns
						// into 0, the unfiltered view.
						_auditFilter = Mathf.Max(0, Array.IndexOf(AuditFilters, pick));
						SetText(filter, Loc.T(AuditFilters[_auditFilter]));
						SetActive(filter, _auditFilter > 0);
						FillAudit();
					},
					key => Loc.T(key));
			});
			Sized(MakeButton(bar, Loc.T("panel_refresh"), false, AskAudit), 110f, 38f, 0f);

			ScrollRect scroll;
			_content = MakeScroll(_body, out scroll);
			Place(scroll.transform as RectTransform, new Vector2(0f, 0f), new Vector2(1f, 1f),
				new Vector2(0f, 0f), new Vector2(0f, -48f));
			// Opening the tab asks for the log at once, so the first draw shows the asking note or
			// the lines.
			AskAudit();
		}

		// The server already holds the file, so it reads it directly; a client asks the
		// server over a routed rpc.
		private static void AskAudit() {
			ZNet net = ZNet.instance;
			if (net == null || net.IsServer()) {
                // With no network or on the server, the file is read directly; the state reflects
                // only whether logging is on.
                _auditState = AuditOn ? AuditReady : AuditIsOff;
                _auditLines = AuditTail();
                FillAudit();
				return;
			}
			ZNetPeer server = net.GetServerPeer();
			if (server == null || ZRoutedRpc.instance == null) {
				Say(Loc.T("panel_no_server"));
				return;
			}
			float now = Time.realtimeSinceStartup;
			// Within the cooldown, nothing is sent and the current lines are simply redrawn, so
			// repeated refresh clicks cause no extra traffic.
			if (now - _auditAskedAt < AuditCooldown) { FillAudit(); return; }
			_auditAskedAt = now;
			// An old copy of the log should never sit behind the request in flight.
			_auditLines = null;
			// The package is empty; the server uses only the sender of the request.
			ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, AuditRequestRpc, new object[] { new ZPackage() });
            FillAudit();
		}

		// The newest lines first, masked again since a line written before a secret was
		// marked would still hold it.
        private static List<string> AuditTail() {
            List<string> collected = new List<string>();
            if (!AuditOn) return collected;
            try {
                lock (AuditFileLock) {
                    if (File.Exists(AuditPath)) collected.AddRange(File.ReadAllLines(AuditPath, Encoding.UTF8));
                    // The old file is read only when the current one has fewer than AuditShown
                    // lines. It goes in front, keeping oldest-first order before the reversal.
                    if (collected.Count < AuditShown && File.Exists(AuditOldPath))
                        collected.InsertRange(0, File.ReadAllLines(AuditOldPath, Encoding.UTF8));
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not read the admin change log: " + ex.Message); }
            // Blank lines are dropped, the list is reversed so the newest come first, then at most
            // AuditShown are kept, each cut to AuditLineLimit and masked.
            List<string> newest = collected.Where(l => l.Trim().Length > 0).ToList();
            newest.Reverse();
            return newest.Take(AuditShown).Select(l => HiddenValues.Mask(l.Length > AuditLineLimit ? l.Substring(0, AuditLineLimit) : l)).ToList();
        }

        internal static void OnAuditRequest(long sender, ZPackage package) {
            ZNet net = ZNet.instance;
            // Only a running server answers; on a client this handler does nothing.
            if (net == null || !net.IsServer() || ZRoutedRpc.instance == null) return;
            float now = Time.realtimeSinceStartup;
            // Entries older than the cooldown are pruned first. A sender still listed gets no
            // reply at all: asking at 10.0 then 11.5 drops the second, while 12.0 is answered
            // since 2.0 >= 2.
            foreach (long stale in AuditAsked.Where(pair => now - pair.Value >= AuditCooldown).Select(pair => pair.Key).ToList())
                AuditAsked.Remove(stale);
            if (AuditAsked.ContainsKey(sender)) return;
            AuditAsked[sender] = now;
            int state = AuditReady;
            List<string> lines = new List<string>();
            // A non-admin, or an admin the lock refuses, gets the refused state with no lines
            // rather than silence, and the refusal is logged.
            if (!IsAdmin(sender) || !AdminLock.PeerAllowed(HostOf(sender))) {
                state = AuditRefusedState;
                Plugin.Log.LogWarning("Refused the admin change log to " + PeerText(sender) + ": not an admin allowed to use the panel.");
            }
            else if (!AuditOn) state = AuditIsOff;
            else lines = AuditTail();
            ZPackage reply = new ZPackage();
            reply.Write(state);
            reply.Write(lines.Count);
            foreach (string line in lines) reply.Write(line);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, AuditResultRpc, new object[] { reply });
        }

        internal static void OnAuditResult(long sender, ZPackage package) {
            // Only clients take a result, and only one that ConfigSync confirms came from the
            // server.
            if (package == null || (ZNet.instance != null && ZNet.instance.IsServer())) return;
            if (!ConfigSync.FromServer(sender)) return;
            List<string> lines = new List<string>();
            int state;
            try {
                state = package.ReadInt();
                int count = package.ReadInt();
                // The loop stops at AuditShown even when the count sent is larger.
                for (int i = 0; i < count && i < AuditShown; i++) lines.Add(package.ReadString());
            }
            catch (Exception ex) {
                Plugin.Log.LogWarning("Couldn't read the server's admin change log: " + ex.Message);
                // A broken reply returns before anything is assigned, so the state and lines from
                // before stay as they were.
                return;
            }
            _auditState = state;
            _auditLines = lines;
            FillAudit();
        }

        private static void FillAudit() {
            // Draws only while the panel is open on the Audit tab, so a late reply arriving on
            // another tab changes nothing on screen.
            if (_panel == null || _content == null || _tab != Tab.Audit) return;
            Clear(_content);
            if (_auditLines == null) { Note(_content, Loc.T("audit_asking")); return; }
            if (_auditState == AuditRefusedState) { Note(_content, Loc.T("audit_refused")); return; }
            if (_auditState == AuditIsOff) { Note(_content, Loc.T("audit_off")); return; }
            if (_auditLines.Count == 0) { Note(_content, Loc.T("audit_empty")); return; }
            string needle = (_auditSearch ?? "").Trim();
            List<string> shown = _auditLines.Where(l => AuditKeep(l, needle)).ToList();
            // The count note shows how many lines passed the filter and search out of all lines
            // held.
            Note(_content, Loc.T("audit_count_of", shown.Count, _auditLines.Count));
            foreach (string raw in shown) {
                // time | who (id) | guid | section / key | before -> after [| mark]
                // Command lines hold "command" in place of the guid, then the typed line and
                // what came back.
                string[] parts = raw.Split(new[] { " | " }, StringSplitOptions.None);
                RectTransform card = CardRow(_content, 54f);
                // A line with fewer than five fields is shown whole as one label, with tags
                // neutralised.
                if (parts.Length < 5) { LabelCell(card, AuditNoTags(raw)); continue; }
                string marks = parts.Length > 5 ? parts[5] : "";
                bool command = parts[2] == "command";
                string tags = "";
                // "REFUSED" is seven characters, so the tag keeps the ": reason" that follows it.
                if (marks.StartsWith("REFUSED", StringComparison.Ordinal)) tags = "   <color=#e07a6a>" + Loc.T("audit_tag_refused") + AuditNoTags(marks.Substring(7)) + "</color>";
                else if (marks == "local" || marks.StartsWith("local ", StringComparison.Ordinal)) tags = "   <color=#d9a441>" + Loc.T("audit_tag_local") + "</color>";
                else if (marks == "own") tags = "   <color=#d9a441>" + Loc.T("audit_tag_own") + "</color>";
                // A preset tag adds to any other tag. The eight characters of "preset: " are
                // skipped to show just the preset's name.
                if (marks.IndexOf("preset: ", StringComparison.Ordinal) >= 0) tags += "   <color=#d9a441>" + Loc.T("audit_tag_preset", AuditNoTags(marks.Substring(marks.IndexOf("preset: ", StringComparison.Ordinal) + 8))) + "</color>";
                string detail = command
                    ? "<color=#d9a441>" + Loc.T("audit_command") + "</color>   " + AuditNoTags(parts[3])
                        + (parts[4].Trim().Length > 0 ? "   <color=#a99bb0>" + AuditNoTags(parts[4]) + "</color>" : "")
                    : "<color=#d9a441>" + AuditNoTags(parts[3]) + "</color>   " + AuditNoTags(parts[4]);
                // Command lines leave out parts[2], since it holds only the word "command".
                string person = "<size=13><color=#a99bb0>" + AuditNoTags(parts[0]) + "   " + AuditNoTags(parts[1]) + (command ? "" : "   " + AuditNoTags(parts[2])) + "</color>" + tags + "</size>";
                LabelCell(card, detail + "\n" + person);
            }
        }

        /// <summary>
        /// The filter is applied first, then a case-insensitive search over the whole raw line, so
        /// a search can match the time, the person, the key or the values.
        /// </summary>
        private static bool AuditKeep(string line, string needle) {
            string[] parts = line.Split(new[] { " | " }, StringSplitOptions.None);
            bool command = parts.Length > 2 && parts[2] == "command";
            bool refused = parts.Length > 5 && parts[5].StartsWith("REFUSED", StringComparison.Ordinal);
            switch (_auditFilter) {
                case 1: if (command) return false; break;
                case 2: if (!command) return false; break;
                case 3: if (!refused) return false; break;
            }
            return needle.Length == 0 || line.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // A name like "<name>" would be parsed as a rich text tag. A zero width space after
        // each '<' shows it verbatim.
        private static string AuditNoTags(string text) { return (text ?? "").Replace("<", "<\u200B"); }

        /// <summary>
        /// Each window counts as open exactly while its root GameObject field is set.
        /// </summary>
        internal static bool BarracksOpen { get { return _barr != null; } }
        internal static bool LoadoutOpen { get { return _lout != null; } }

        // The movable frame shared by the barracks and loadout windows: a title row, the
        // mod's name beside it and a hairline under them.
        private static RectTransform Shell(string name, float width, Vector2 at, bool loadout, out Text title) {
            RectTransform parent = (RectTransform)GUIManager.CustomGUIFront.transform;
            RectTransform shell = NewRect(name, parent);
            shell.anchorMin = new Vector2(0.5f, 0.5f);
            shell.anchorMax = new Vector2(0.5f, 0.5f);
            shell.pivot = new Vector2(0.5f, 0.5f);
            // Height starts at zero; the content size fitter added below grows the frame to its
            // rows' preferred height.
            shell.sizeDelta = new Vector2(width, 0f);
            shell.anchoredPosition = at;
            // PanelScale gets the width and the panel Height. Its callback stores a moved position
            // in the loadout or the barracks position, depending on which window this shell is
            // for.
            PanelScale.Attach(shell, new Vector2(width, Height), 0.5f, moved => {
                if (loadout) _loutPosition = moved;
                else _barrPosition = moved;
            });
            Fill(shell.gameObject, Round, Deep);
            VerticalLayoutGroup stack = shell.gameObject.AddComponent<VerticalLayoutGroup>();
            stack.padding = new RectOffset(18, 18, 8, 14);
            stack.spacing = 6f;
            stack.childControlWidth = true;
            stack.childControlHeight = true;
            stack.childForceExpandWidth = true;
            stack.childForceExpandHeight = false;
            shell.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // The drag component is told which window it moves through its Loadout flag.
            BarrDrag drag = shell.gameObject.AddComponent<BarrDrag>();
            drag.Target = shell;
            drag.Loadout = loadout;
            RectTransform border = NewRect("Border", shell);
            Stretch(border, 0f, 0f, 0f, 0f);
            Fill(border.gameObject, RingSprite, Edge).raycastTarget = false;
            // The border ignores the layout so it overlays the whole frame instead of taking a
            // row, and with raycasts off it never blocks clicks.
            border.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            RectTransform head = Row(shell, 44f);
            title = Label(head, "", 28, Gold, TextAnchor.MiddleLeft, true);
            // Width -1 with flexible width 1 lets the title take all the space the 110 wide mod
            // name label leaves.
            Sized(title, -1f, 44f, 1f);
            Sized(Label(head, "MidgardPlus", 13, Muted, TextAnchor.MiddleRight, false), 110f, 44f, 0f);
            Image line = NewRect("Hairline", shell).gameObject.AddComponent<Image>();
            line.sprite = Hairline;
            line.raycastTarget = false;
            Sized(line, -1f, 2f, 1f);
            return shell;
        }

		private const float TameReach = 20f;
		private const float DigWidth = 520f;
		private const float DigTallest = 820f;
		private static GameObject _dig;
		private static Text _digFacing, _digSummary, _digHeightCaption;
		private static Button[] _digModes, _digDirections, _digPaints;
		private static Button _digGo;
		private static InputField _digLength, _digWidth, _digHeight, _digSteps, _digThickness;
		private static GameObject _digWidthRow, _digHeightRow, _digStepsRow, _digThicknessRow;
		private static InputField _digSlope;
		private static GameObject _digSlopeRow, _digMatchRow;

		/// <summary>
		/// The same hex as the gold used for the audit tags and labels.
		/// </summary>
		private const string LinkColour = "#d9a441";

		private static UnityEngine.Sprite _grip;
		private const int ServerNotesShown = 40;

		private const string FoldsPrefix = "MidgardPlus_AdminPanelFolds_";

		private static Dictionary<string, int> _featureOfKey;
		private static bool _expanding;
		private static string _foldsOwner;
		private static bool _foldsSaved;

		private static bool _onlyOn;

		private static string _jumpKey;

		private const float HoverHold = 0.25f;
		private const float FlashSeconds = 1.6f;
    }
}
