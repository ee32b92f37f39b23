/*
 * Handles settings changes that the admin panel asks of the server, and fills the panel's Mods,
 * Board and Factions tabs. A client request arrives as a routed RPC at OnSetRequest, which
 * rate-limits each peer through TakeRequest and reads exactly four strings. It then checks admin
 * rights, the Steam ID lock, the remote-mod list and secrecy, in that order, before SetFor writes
 * the entry and saves its file. The reply string goes back through Answer to OnSetResult, which
 * shows it in chat and re-reads the settings. The tab builders share _content as the scroll area
 * they fill, and FillBoard redraws from the cached Leaderboard.Board, sorted by the column held in
 * _boardSort, whenever BoardArrived reports a new board.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Admin panel: settings changes asked of the server, other mods, leaderboard and factions.
    /// </summary>
    internal static partial class AdminPanel
    {
        // =====================================================================
        // Asking the server for a settings change
        // =====================================================================

        /// <summary>Change a setting in another mod's file of the running server.</summary>
        internal static string SetFor(string guid, string section, string key, string value)
        {
            // An empty guid or OursWord sends the change to Midgard's own settings through
            // SetHere, so the rest of this method only ever deals with another loaded plugin.
            if (string.IsNullOrEmpty(guid) || guid == OursWord)
            {
                return SetHere(section, key, value);
            }
            // The mod must be loaded in this process: the Chainloader table only holds plugins
            // that BepInEx found, so a guid for an absent mod gets the "no mod" reply.
            BepInEx.PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(guid, out info) || info == null || info.Metadata == null)
            {
                return Loc.T("panel_server_no_mod", guid);
            }
            string name = info.Metadata.Name ?? guid;

            try
            {
                // A plugin with no instance has no ConfigFile to write, which is reported
                // separately from a missing key.
                ConfigFile file = info.Instance != null ? info.Instance.Config : null;
                if (file == null)
                {
                    return Loc.T("panel_mod_no_settings_loaded", name);
                }
                ConfigDefinition def = new ConfigDefinition(section, key);
                // Only keys the plugin already bound can be set, so a typo in section or key never
                // creates a new entry in the other mod's file.
                if (!file.ContainsKey(def))
                {
                    return Loc.T("panel_mod_no_such_setting", name, key);
                }
                ConfigEntryBase entry = file[def];
                // Secrecy is decided before writing, from both the entry and the new value, so
                // that the reply below never echoes a secret back.
                bool secret = IsSecretSetting(false, def, entry) || HiddenValues.ValueLooksSecret(value);
                string before = entry.GetSerializedValue();
                // The value is trimmed and null becomes empty, and the same normalised form is
                // compared against after saving.
                entry.SetSerializedValue((value ?? "").Trim());
                file.Save();
                string now = entry.GetSerializedValue();
                if (secret)
                {
                    return Loc.T("rest_admin_secret_saved", key);
                }
                // An unchanged value that also differs from what was sent means the entry refused
                // it, for example a text that does not parse as the setting's type. The comparison
                // ignores case, so sending "True" for a bool that serialises as "true" still
                // counts as taken, and resending the value it already holds reports "is now"
                // rather than a refusal.
                if (now == before && !string.Equals(now, (value ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return Loc.T("panel_mod_would_not_take", name, key, value, now);
                }
                return Loc.T("panel_mod_is_now", name, key, now);
            }
            catch (Exception e)
            {
                // Any failure in reading, writing or saving is logged in full but answered with
                // the message only, so the requester gets a short reason.
                Plugin.Log.LogWarning("Could not change " + guid + " " + section + "/" + key + ": " + e);
                return Loc.T("panel_couldnt_change", key, name, e.Message);
            }
        }

        /// <summary>Server side. Admin panel on client sends four words:
        /// <tt>mod</tt> (empty or "midgardplus" means Midgard), <tt>section</tt>, <tt>key</tt>, <tt>value</tt>.
        /// A malformed or too often asked request is dropped.</summary>
        internal static void OnSetRequest(long sender, ZPackage package)
        {
            // Only a running server with a routed RPC instance acts on this, so the same handler
            // registered on a client does nothing.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null || ZRoutedRpc.instance == null)
            {
                return;
            }
            // Rate limiting comes before reading the package, so a flood of requests costs no
            // parsing.
            if (!TakeRequest(sender))
            {
                return;
            }

            List<string> parts = new List<string>();
            try
            {
                // Up to five strings are read so that a package carrying more than the four
                // expected words is caught below, rather than silently taking its first four.
                while (parts.Count < 5 && package.GetPos() < package.Size())
                {
                    parts.Add(package.ReadString());
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not read a settings change from " + PeerText(sender) + ": " + e.Message);
                return;
            }
            // Anything but exactly four words, whether fewer because the package ran out or five,
            // is answered as a client from an older version.
            if (parts.Count != 4)
            {
                Refuse(sender, Loc.T("rest_admin_old_client"), "the request was not in the current form");
                return;
            }
            // An empty mod word means Midgard's own settings, as on the client.
            string mod = string.IsNullOrEmpty(parts[0]) ? OursWord : parts[0];
            string section = parts[1];
            string key = parts[2];
            string value = parts[3];
            string current = mod + " " + section + "/" + key;
            // A radial request is one for Midgard's own setting that SettingActions lets any
            // player change. It skips both admin checks below but still passes the remote-mod and
            // secret checks.
            bool radial = mod == OursWord && SettingActions.ServerAllows(section, key);

            // A server admin may change anything. Other players may change only the settings the radial menu allows them.
            if (!radial && !IsAdmin(sender))
            {
                // Each refusal is written to the audit record with its reason before the peer is
                // answered, and Refuse also logs it.
                AuditRefused(sender, mod, section, key, value, "not a server admin");
                Refuse(sender, Loc.T("panel_only_admin_change"), "not a server admin, tried " + current);
                return;
            }

            // The operator may narrow which admins may use the panel to a list of Steam IDs.
            if (!radial && !AdminLock.PeerAllowed(HostOf(sender)))
            {
                AuditRefused(sender, mod, section, key, value, "not on Admin panel Steam IDs");
                Refuse(sender, AdminLock.Locked, "an admin but not on Admin panel Steam IDs, tried " + current);
                return;
            }

            // Another mod's config may only be changed when the operator put it on AdminPanelRemoteMods.
            if (!RemoteAllowed(mod))
            {
                AuditRefused(sender, mod, section, key, value, "mod not on Admin panel remote mods");
                Refuse(sender, Loc.T("rest_admin_not_remote", ModName(mod), mod), mod + " is not on Admin panel remote mods, tried " + current);
                return;
            }

            // Secret settings and values are never changed from the panel.
            if (RemoteSecret(mod, section, key, value))
            {
                AuditRefused(sender, mod, section, key, value, "the setting or value looks secret");
                Refuse(sender, Loc.T("rest_admin_secret_refused", key), "the setting or the new value looks secret, tried " + current);
                return;
            }

            // Record what the file held before the change, next to the line noting the change, in case it is ever wanted back.
            string before = AuditValue(mod, section, key);
            string result = SetFor(mod, section, key, value);
            // The audit line is written after the change even when SetFor reports a failure,
            // because its text is only known once the write has been tried.
            AuditRemote(sender, mod, section, key, before);
            Plugin.Log.LogInfo((radial ? "Player " : "Admin ") + PeerText(sender) + " changed " + current + (radial ? " through Radial menu allowed settings: " : ": ") + result);
            // The requesting peer gets back the text SetFor produced, whether it reports success,
            // refusal or error.
            Answer(sender, result);
        }

        /// <summary>Old protocol message. Settings write is simply declined, whatever body it holds.</summary>
        internal static void OnOldSetRequest(long sender, ZPackage package)
        {
            // The old message still counts against the sender's rate limit, so a client that keeps
            // sending it is throttled like any other.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null || !TakeRequest(sender))
            {
                return;
            }
            Refuse(sender, Loc.T("rest_admin_old_client"), "sent the old admin panel settings message, which is no longer accepted");
        }

        /// <summary>
        /// The reply is routed only to the requesting peer, as a package holding a single string,
        /// which OnSetResult reads on the client.
        /// </summary>
        private static void Answer(long sender, string reply)
        {
            ZPackage p = new ZPackage();
            p.Write(reply ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, SetResultRpc, new object[] { p });
        }

        /// <summary>
        /// Every refusal is logged with the peer and the reason for the server operator, while the
        /// peer gets only the localised reply.
        /// </summary>
        private static void Refuse(long sender, string reply, string reason)
        {
            Plugin.Log.LogWarning("Refused a settings change from " + PeerText(sender) + ": " + reason + ".");
            Answer(sender, reply);
        }

        /// <summary>
        /// Used in log lines only. A peer that has already left is shown by its number alone.
        /// </summary>
        private static string PeerText(long sender)
        {
            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            if (peer == null)
            {
                return "peer " + sender;
            }
            return "peer " + sender + " (" + peer.m_playerName + ", " + (HostOf(sender) ?? "no id") + ")";
        }

        /// <summary>
        /// Keeps a list of request times for each sender over a sliding window. Say the limit were
        /// 3: the fourth request inside the window is added, pushes the count to 4 and gets a "too
        /// many" reply. A fifth finds 4 already stored and is dropped with no reply and no new
        /// time, so the sender is answered at most once until older entries age out.
        /// </summary>
        private static bool TakeRequest(long sender)
        {
            long now = DateTime.UtcNow.Ticks;
            // The dictionary is pruned only when it holds more than 200 senders. A sender is
            // removed when every one of its times has left the window; an empty list also matches,
            // because All is true for no items.
            if (RecentRequests.Count > 200)
            {
                foreach (long gone in RecentRequests
                    .Where(pair => pair.Value.All(at => now - at > RequestWindowTicks))
                    .Select(pair => pair.Key).ToList())
                {
                    RecentRequests.Remove(gone);
                }
            }
            List<long> times;
            if (!RecentRequests.TryGetValue(sender, out times))
            {
                times = new List<long>();
                RecentRequests[sender] = times;
            }
            // Times older than the window are dropped first, so the count below covers only the
            // recent requests.
            times.RemoveAll(at => now - at > RequestWindowTicks);
            if (times.Count > RequestsPerWindow)
            {
                return false;
            }
            times.Add(now);
            if (times.Count > RequestsPerWindow)
            {
                Refuse(sender, Loc.T("rest_admin_too_many"), "too many settings requests, ignoring more for a few seconds");
                return false;
            }
            return true;
        }

        /// <summary>May the admin panel edit this mod's config? Midgard's own is always, others stay off until on AdminPanelRemoteMods.</summary>
        internal static bool RemoteAllowed(string guid)
        {
            // Midgard's own settings need no listing; any other guid must appear in
            // AdminPanelRemoteMods.
            if (string.IsNullOrEmpty(guid) || guid == OursWord)
            {
                return true;
            }
            string list = Plugin.AdminPanelRemoteMods != null ? Plugin.AdminPanelRemoteMods.Value : "";
            // The list may be separated by commas, semicolons, spaces or new lines, and matching
            // ignores case. "a.mod; B.Mod" allows "b.mod", and the empty pieces left by doubled
            // separators cannot match, since guid is not empty here.
            return ((list ?? "").Split(new[] { ',', ';', ' ', '\n', '\r' })
                .Any(s => string.Equals(s.Trim(), guid, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>Whether the setting or the new value looks secret, by its name, the value sent, or what the file holds.</summary>
        private static bool RemoteSecret(string guid, string section, string key, string value)
        {
            // The sent value and the key name are tested first, so a secret-looking value is
            // refused even for a key that is not in the file.
            if (HiddenValues.ValueLooksSecret(value) || HiddenValues.NameLooksSecret(key))
            {
                return true;
            }
            bool ours = guid == OursWord;
            if (ours && Plugin.IsSecret(section, key))
            {
                return true;
            }
            try
            {
                // A key that is not in the file is not secret here; SetFor then refuses it as
                // missing.
                ConfigFile file = ours ? Plugin.Settings : FileOf(guid);
                ConfigDefinition def = new ConfigDefinition(section, key);
                if (file == null || !file.ContainsKey(def))
                {
                    return false;
                }
                return IsSecretSetting(ours, def, file[def]);
            }
            catch (Exception)
            {
                // Any error while looking up the entry counts as secret, so the request is refused
                // rather than going ahead unchecked.
                return true;
            }
        }

        /// <summary>Secret by name, by description, or by its current value. Only string settings can be secret.</summary>
        private static bool IsSecretSetting(bool ours, ConfigDefinition definition, ConfigEntryBase entry)
        {
            // Midgard's own list of secret keys applies whatever the setting's type.
            if (ours && Plugin.IsSecret(definition.Section, definition.Key))
            {
                return true;
            }
            // Any other setting of a non-string type is never secret. A null entry still goes on
            // to be judged by its key name alone.
            if (entry != null && entry.SettingType != typeof(string))
            {
                return false;
            }
            string hint = entry != null && entry.Description != null ? entry.Description.Description : null;
            string current = null;
            // A value that cannot be serialised is left null, and the decision then rests on the
            // key and the description.
            try { current = entry != null ? entry.GetSerializedValue() : null; }
            catch (Exception) { }
            return HiddenValues.IsSecret(definition.Key, hint, current);
        }

        /// <summary>
        /// Returns null when the mod or its instance is missing, which RemoteSecret treats as "not
        /// secret".
        /// </summary>
        private static ConfigFile FileOf(string guid)
        {
            BepInEx.PluginInfo info;
            return Chainloader.PluginInfos.TryGetValue(guid, out info) && info != null && info.Instance != null ? info.Instance.Config : null;
        }

        /// <summary>
        /// Gives a display name for refusal messages, falling back to the guid itself.
        /// </summary>
        private static string ModName(string guid)
        {
            BepInEx.PluginInfo info;
            return Chainloader.PluginInfos.TryGetValue(guid, out info) && info != null && info.Metadata != null ? info.Metadata.Name ?? guid : guid;
        }

        /// <summary>Client side. Answer is said in chat and setting list is re-read, so next save sends changed value. Only server may answer.</summary>
        internal static void OnSetResult(long sender, ZPackage package)
        {
            // The reply is taken only when ConfigSync accepts the sender as the server, so another
            // peer cannot push text into this chat line.
            if (package == null || !ConfigSync.FromServer(sender))
            {
                return;
            }
            string reply;
            try
            {
                reply = package.ReadString();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't read the server's answer to a settings change: " + e.Message);
                return;
            }
            Say(Loc.T("panel_server_reply", reply));
            // The settings are re-read after every answer, success or not, so the panel shows what
            // the server now holds.
            RefreshSettings(true);
        }

        /// <summary>Steam ID (or other transport id) of the computer that signs in a peer, for testing against admin ID lists.</summary>
        private static string HostOf(long sender)
        {
            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            if (peer == null || peer.m_socket == null)
            {
                return null;
            }
            // The transport's host name, which on Steam is the player's ID, is what the admin
            // lists compare against.
            return peer.m_socket.GetHostName();
        }

        /// <summary>Whether a peer is on the server's admin list. The host of a game that is not dedicated always is.</summary>
        internal static bool IsAdmin(long sender)
        {
            if (ZNet.instance == null)
            {
                return false;
            }
            // On a game hosted from a client, the host's own UID is the server itself and is
            // treated as admin without a list lookup.
            if (sender == ZNet.GetUID() && ZNet.instance.IsServer() && !ZNet.instance.IsDedicated())
            {
                return true;
            }
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null || peer.m_socket == null)
            {
                return false;
            }
            string host = peer.m_socket.GetHostName();
            // A peer without a host name cannot be matched against the list and is refused.
            if (string.IsNullOrEmpty(host))
            {
                return false;
            }
            try
            {
                return ZNet.instance.IsAdmin(host);
            }
            catch (Exception e)
            {
                // The flag makes the warning appear only once per session, while every later check
                // still returns false.
                if (!_adminCheckBroken)
                {
                    _adminCheckBroken = true;
                    Plugin.Log.LogWarning("Could not check the server admin list, so admin panel changes are refused: " + e.Message);
                }
                return false;
            }
        }

        // =====================================================================
        // Other mods
        // =====================================================================
        /// <summary>Other mods whose features overlap ours, and the switch to step aside for them. Each one found
        /// can be kept running beside ours or sent to sit out.</summary>
        private static void FillMods(GUIManager instance)
        {
            if (_content == null)
            {
                return;
            }
            // The switch label and the per-mod buttons are built from this value, which was read
            // when the tab was drawn.
            bool on = Plugin.StepAsideForOtherMods != null && Plugin.StepAsideForOtherMods.Value;
            Note(_content, Loc.T("panel_mods_intro"));
            RectTransform switchRow = CardRow(_content, 50f);
            LabelCell(switchRow, Loc.T("panel_step_aside_label"));
            // The toggle writes the opposite of the captured value, saves, asks StepAside to
            // decide again and redraws the tab, so the next press reads the new state.
            FixedButton(switchRow, Loc.T(on ? "panel_on" : "panel_off"), 140f, on, () =>
            {
                if (!Allowed())
                {
                    return;
                }
                if (Plugin.StepAsideForOtherMods != null)
                {
                    Plugin.StepAsideForOtherMods.Value = !on;
                    Plugin.Settings?.Save();
                }
                StepAside.Check();
                Open(Tab.Mods);
            });

            // StepAside.Current is read after any Check above, since Open rebuilds this whole tab.
            IReadOnlyList<StepAside.Hit> hits = StepAside.Current;
            if (hits.Count == 0)
            {
                Note(_content, Loc.T("panel_nothing_to_sit_out"));
                return;
            }
            if (!on)
            {
                Note(_content, Loc.T("panel_step_aside_off"));
            }
            Header(_content, Loc.T("panel_what_found"));
            foreach (StepAside.Hit hit in hits)
            {
                RectTransform line = CardRow(_content, 62f);
                string state = Loc.T(hit.Kept ? "panel_running_both" : "panel_sitting_out");
                LabelCell(line, StepAside.FeatureName(hit) + "\n<size=13><color=#a99bb0>" + hit.Mod + "   ·   " + state + "</color></size>");
                // Per-mod buttons appear only while stepping aside is on; with it off the list is
                // shown for information only.
                if (on)
                {
                    // The id is copied to a local so each button's lambda keeps its own hit.
                    string id = hit.Id;
                    FixedButton(line, Loc.T(hit.Kept ? "panel_step_aside" : "panel_keep_both"), 140f, false, () => ToggleKeep(id));
                }
            }
        }

        /// <summary>Flip whether <paramref name="id"/> is on the keep list, save it and check the other mods again.</summary>
        private static void ToggleKeep(string id)
        {
            if (Plugin.NeverStepAsideFor == null || !Allowed())
            {
                return;
            }
            // The stored list is normalised to lowercase, trimmed, non-empty and unique before
            // toggling. "a, B,, b" becomes ["a","b"], and toggling "b" then stores "a".
            List<string> ids = (Plugin.NeverStepAsideFor.Value ?? "").Split(new[] { ',', ';' })
                .Select(x => x.Trim().ToLowerInvariant()).Where(x => x.Length > 0).Distinct().ToList();
            // Remove failing means the id was absent, so it is added: one call either keeps the
            // mod or lets it step aside again.
            if (!ids.Remove(id))
            {
                ids.Add(id);
            }
            Plugin.NeverStepAsideFor.Value = string.Join(", ", ids);
            Plugin.Settings?.Save();
            StepAside.Check();
            Say(Loc.T(ids.Contains(id) ? "panel_keeping" : "panel_steps_aside_again", id));
            Open(Tab.Mods);
        }

        // =====================================================================
        // Leaderboard
        // =====================================================================

        /// <summary>What the Discord line on the Board tab should say. On a client the server's board tells it, and is asked for when not yet known.</summary>
        private static string DiscordText()
        {
            // With no network or on the server, the local Discord feed is the source.
            if (ZNet.instance == null || ZNet.instance.IsServer())
            {
                return Loc.T(DiscordFeed.Active ? "panel_on_lower" : "panel_off_lower");
            }
            if (Leaderboard.Board != null)
            {
                return Loc.T(Leaderboard.Board.Discord ? "panel_on_lower" : "panel_off_lower");
            }
            // A client without a board yet asks for one and shows a waiting text; BoardArrived
            // redraws once it comes.
            Leaderboard.RequestBoard();
            return Loc.T("panel_asking_server");
        }

        /// <summary>Server's answer arrived, so show it now.</summary>
        internal static void BoardArrived()
        {
            if (_panel == null)
            {
                return;
            }
            // The board is also redrawn for the Commands tab's list, which this file does not
            // build; other tabs ignore the update.
            if (_tab == Tab.Leaderboard)
            {
                FillBoard();
            }
            else if (_tab == Tab.Commands)
            {
                FillCommandList();
            }
        }

        private static void BuildLeaderboard()
        {
            RectTransform bar = TopBar(38f);
            // The hint label takes the spare width, while the refresh button keeps a fixed 110 by
            // 38.
            Sized(Label(bar, Loc.T("panel_board_hint"), 14, Muted, TextAnchor.MiddleLeft), 0f, -1f, 1f);
            Sized(MakeButton(bar, Loc.T("panel_refresh"), false, () => Leaderboard.RequestBoard()), 110, 38, 0f);

            _content = MakeScroll(_body, out ScrollRect scroll);
            // The scroll area is stretched over the body with its top 48 units in, leaving room
            // for the 38-unit bar above.
            Place((RectTransform)scroll.transform, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(0, -48));
            // The cached board, or the waiting note, is drawn at once, and a fresh copy is
            // requested at the same time.
            FillBoard();
            Leaderboard.RequestBoard();
        }

        /// <summary>Faction tab. One card for each of the five factions, with the player's standing with each.</summary>
        private static void BuildFactions()
        {
            _content = FullScroll();
            if (!Factions.On)
            {
                Note(_content, Loc.T("factions_panel_disabled"));
                return;
            }
            Header(_content, Loc.T("factions_panel_title"));
            // The second figure is fame points divided by 20, capped at 5: 73 points give 3, and
            // 130 give 6, which is capped to 5.
            Note(_content, Loc.T("factions_panel_fame",
                FactionMarkers.FamePoints, Mathf.Min(FactionMarkers.FamePoints / 20, 5)));

            GameObject first = null;
            // Faction ids run from 1 to 5, and FactionLore is indexed by the same id.
            for (int f = 1; f < 6; f++)
            {
                GameObject card = FactionCard(FactionBook.Name(f), FactionState(f), Loc.T(FactionLore[f]),
                    FactionSeats.SeatLine(f), FactionColour(f));
                if (first == null)
                {
                    first = card;
                }
            }
            if (Diplomacy.On)
            {
                RectTransform row = CardRow(_content, 44f);
                FixedButton(row, Loc.T("diplo_panel_open"), 300f, false, () => { Close(); DiplomacyPanel.Open(0); });
            }
            // The first card is kept as the one to focus once the tab is shown.
            _focusWanted = first;
        }

        /// <summary>
        /// Faction 1 uses the panel's gold and faction 2 a fixed red; every other id takes its
        /// colour from DiplomacyPanel.Colours by id.
        /// </summary>
        private static Color FactionColour(int id)
        {
            if (id == 1)
            {
                return Gold;
            }
            if (id == 2)
            {
                return new Color(0.8f, 0.3f, 0.2f);
            }
            return DiplomacyPanel.Colours[id];
        }

        /// <summary>Whether this faction is in play at all, and if so how it stands towards the player.</summary>
        private static string FactionState(int id)
        {
            // The checks run in a set order: inactive first, then the faction the player is sworn
            // to, then hostility. A player sworn to faction 2 therefore sees "sworn" there, not
            // "hostile".
            if (!FactionBook.Active(id))
            {
                return Loc.T("factions_panel_off");
            }
            int sworn = VillageLife.MyOath;
            if (FactionBook.Valid(sworn) && sworn == id)
            {
                return Loc.T("factions_panel_sworn");
            }
            // Faction 2 is always hostile unless sworn, and any other faction is hostile when
            // FactionBook says it refuses the player's oath.
            if (id == 2 || FactionBook.Refuses(id, sworn))
            {
                return Loc.T("factions_panel_hostile");
            }
            // Only faction 1 shows a reputation-based standing; the remaining ones read as
            // neutral.
            if (id == 1)
            {
                return FactionStanding(FactionMarkers.HearthguardReputation);
            }
            return Loc.T("factions_panel_neutral");
        }

        /// <summary>Standing by reputation: below 0 unwelcome, 50 and up trusted, welcome between.</summary>
        private static string FactionStanding(int value)
        {
            // -5 gives unwelcome, 0 and 49 give welcome, and 50 gives trusted.
            if (value < 0)
            {
                return Loc.T("factions_panel_unwelcome", value);
            }
            return value >= 50 ? Loc.T("factions_panel_trusted", value) : Loc.T("factions_panel_welcome", value);
        }

        private static GameObject FactionCard(string name, string standing, string lore, string seat, Color color)
        {
            RectTransform row = NewRect("Faction", _content);
            Image image = Fill(row.gameObject, Round, Card);
            // The card is a button only so it can be highlighted and focused; it has no click
            // action.
            Button button = row.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.ColorTint;
            button.targetGraphic = image;
            ColorBlock cb = button.colors;
            // The normal tint is slightly darker than white, so highlighting or selecting a card
            // visibly brightens it.
            cb.normalColor = new Color(0.88f, 0.88f, 0.88f);
            cb.highlightedColor = Color.white;
            cb.selectedColor = Color.white;
            cb.pressedColor = new Color(0.78f, 0.78f, 0.78f);
            cb.colorMultiplier = 1f;
            button.colors = cb;
            bool seated = !string.IsNullOrEmpty(seat);
            // A card with a seat line is 24 units taller, 136 instead of 112.
            Sized(row, -1, seated ? 136 : 112, 1f);
            VerticalLayoutGroup vl = row.gameObject.AddComponent<VerticalLayoutGroup>();
            vl.padding = new RectOffset(14, 8, 6, 6);
            vl.spacing = 2f;
            vl.childControlWidth = true;
            vl.childControlHeight = true;
            vl.childForceExpandWidth = true;
            vl.childForceExpandHeight = false;
            Sized(Label(row, name, 22, color, TextAnchor.MiddleLeft, true), -1, 30);
            Sized(Label(row, Loc.T("factions_panel_standing", standing), 16, TextColor, TextAnchor.MiddleLeft), -1, 24);
            if (seated)
            {
                Sized(Label(row, seat, 15, TextColor, TextAnchor.MiddleLeft), -1, 22);
            }
            // The lore text wraps inside a fixed 48-unit height.
            Text loreLabel = Label(row, lore, 14, Muted, TextAnchor.UpperLeft);
            loreLabel.horizontalOverflow = HorizontalWrapMode.Wrap;
            Sized(loreLabel, -1, 48);
            return row.gameObject;
        }

        /// <summary>Rebuild the table from the latest board the server sent.</summary>
        private static void FillBoard()
        {
            // Returns early when the Leaderboard tab is not the one showing, since _content may
            // then belong to another tab.
            if (_panel == null || _content == null || _tab != Tab.Leaderboard)
            {
                return;
            }
            Clear(_content);
            Leaderboard.BoardData data = Leaderboard.Board;
            if (data == null)
            {
                Note(_content, Loc.T("panel_board_asking"));
                return;
            }
            if (!data.On)
            {
                Note(_content, Loc.T("panel_board_off"));
                return;
            }

            RectTransform header = Row(_content, 36f);
            header.GetComponent<HorizontalLayoutGroup>().padding = new RectOffset(14, 8, 0, 0);
            // Each header cell is a button that sets the sort column and redraws. The first column
            // takes the spare width, and the rest are BoardCellWidth wide.
            for (int column = 0; column < BoardColumns.Length; column++)
            {
                // The loop variable is copied because all the lambdas would otherwise share it and
                // sort by the last column.
                int pressed = column;
                Sized(MakeButton(header, Loc.T(BoardColumns[column]), column == _boardSort,
                    () => { _boardSort = pressed; FillBoard(); }, true),
                    column == 0 ? 0f : BoardCellWidth, 36, column == 0 ? 1f : 0f);
            }

            // With no rows the note is shown, and the loop below simply draws nothing.
            if (data.Rows.Count == 0)
            {
                Note(_content, Loc.T("panel_board_empty"));
            }
            List<Leaderboard.Row> ordered = SortBoard(data.Rows);
            for (int i = 0; i < ordered.Count; i++)
            {
                Leaderboard.Row row = ordered[i];
                bool hasList = !string.IsNullOrEmpty(row.BossList);
                RectTransform line = CardRow(_content, hasList ? 50f : 36f);
                string who = (i + 1).ToString(CultureInfo.InvariantCulture) + ".  " + row.Name;
                if (hasList)
                {
                    who += "\n<size=12><color=#a99bb0>" + row.BossList + "</color></size>";
                }
                // Rank is the position after sorting, so the top three under the current sort are
                // drawn in gold.
                Sized(Label(line, who, 16, i < 3 ? Gold : TextColor, TextAnchor.MiddleLeft), 0f, -1f, 1f);
                BoardCell(line, row.Kills.ToString(CultureInfo.InvariantCulture));
                BoardCell(line, row.Bosses.ToString(CultureInfo.InvariantCulture));
                BoardCell(line, row.Deaths.ToString(CultureInfo.InvariantCulture));
                BoardCell(line, row.Pvp.ToString(CultureInfo.InvariantCulture));
                BoardCell(line, Duration(row.Seconds));
                BoardCell(line, row.Days.ToString(CultureInfo.InvariantCulture));
            }

            // First boss kills are listed under their own header, key on the left and the value
            // right-aligned in gold.
            if (data.Firsts.Count > 0)
            {
                Header(_content, Loc.T("panel_first_boss"));
                foreach (KeyValuePair<string, string> first in data.Firsts)
                {
                    RectTransform line = CardRow(_content, 36f);
                    LabelCell(line, first.Key);
                    Sized(Label(line, first.Value, 16, Gold, TextAnchor.MiddleRight), 280, -1, 0f);
                }
            }
        }

        /// <summary>The rows ordered by the column that was last pressed. Kills then bosses breaks ties either way.</summary>
        private static List<Leaderboard.Row> SortBoard(List<Leaderboard.Row> rows)
        {
            // The case number is the BoardColumns index. Column 1, and any unknown value, sorts by
            // kills then bosses. Single-key sorts keep the server's order for ties, since LINQ
            // ordering is stable.
            switch (_boardSort)
            {
                case 0: return rows.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
                case 2: return rows.OrderByDescending(r => r.Bosses).ThenByDescending(r => r.Kills).ToList();
                case 3: return rows.OrderByDescending(r => r.Deaths).ToList();
                case 4: return rows.OrderByDescending(r => r.Pvp).ThenByDescending(r => r.Kills).ToList();
                case 5: return rows.OrderByDescending(r => r.Seconds).ToList();
                case 6: return rows.OrderByDescending(r => r.Days).ToList();
                default: return rows.OrderByDescending(r => r.Kills).ThenByDescending(r => r.Bosses).ToList();
            }
        }

        private static void BoardCell(Transform row, string text)
        {
            Sized(Label(row, text, 16, TextColor, TextAnchor.MiddleCenter), BoardCellWidth, -1, 0);
        }

        private static string Duration(long seconds)
        {
            // 3725 seconds gives 1 hour and 2 minutes. Below an hour only minutes are shown, so 59
            // seconds reads as 0 minutes.
            long hours = seconds / 3600, minutes = seconds % 3600 / 60;
            return hours > 0 ? Loc.T("panel_duration_hm", hours, minutes) : Loc.T("panel_duration_m", minutes);
        }
    }
}
