/*
 * Keeps per-player counts on the server and sends them to clients. Events enter through Count: on
 * the server it calls Add at once, and on a client it sends kind, what and other over the count
 * rpc, which OnCount adds under the sending peer's own name. Load fills the table once from a
 * pipe-separated text file, Add and Tick change it, and Save rewrites the file at most once a
 * minute while it is dirty. RequestBoard packs the table with Write and unpacks it with Read,
 * either directly on the server or through the ask and board rpcs on a client. The Harmony
 * prefixes at the end feed Count from creature and player deaths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The server's board: per player the creatures killed, the bosses among them, deaths, players
    /// killed, time played and days alive, and who killed each boss first. The server counts (a
    /// client reports the deaths it carries out) and keeps it in the BepInEx folder; the panel asks
    /// for it over a routed rpc.
    /// </summary>
    internal static partial class Leaderboard
    {
        internal static Synced<bool> Enabled;
        internal static ConfigEntry<KeyboardShortcut> Key;

        /// <summary>
        /// The same three names are registered on every machine, so server and client must both use
        /// these exact strings.
        /// </summary>
        internal const string AskRpc = "MidgardPlus_BoardAsk";
        internal const string BoardRpc = "MidgardPlus_Board";
        internal const string CountRpc = "MidgardPlus_BoardCount";
        private const string FileName = "midgardplus-leaderboard.txt";
        private const float AskCooldown = 1f;
        private const float SaveEvery = 60f;

        /// <summary>
        /// LastDeathDay stays -1 until the first death; FirstDay is the game day on which the row
        /// was created.
        /// </summary>
        private sealed class Stats
        {
            public string Name;
            public int Kills, Bosses, Deaths, Pvp, LastDeathDay = -1, FirstDay;
            public double Seconds;
            public List<string> BossList = new List<string>();
        }

        /// <summary>
        /// _players stays null until Load runs, and Load uses that null to read the file only once;
        /// _firsts keeps bosses in the order they were first killed.
        /// </summary>
        private static Dictionary<string, Stats> _players;
        private static List<KeyValuePair<string, string>> _firsts;
        /// <summary>
        /// _askedAt starts at -100 so the first ask always passes the cooldown: at 0.5 seconds, 0.5
        /// - (-100) = 100.5, which is not below 1.
        /// </summary>
        private static float _askedAt = -100f, _countedAt, _savedAt;
        private static bool _dirty;

        /// <summary>
        /// A missing Enabled setting counts as on.
        /// </summary>
        private static bool On => Enabled == null || Enabled.Value;

        /// <summary>
        /// Every machine registers all three handlers; each handler checks for itself whether it is
        /// running on a server.
        /// </summary>
        internal static void RegisterRpcs()
        {
            ZRoutedRpc.instance.Register<ZPackage>(AskRpc, OnAsk);
            ZRoutedRpc.instance.Register<ZPackage>(BoardRpc, OnBoard);
            ZRoutedRpc.instance.Register<ZPackage>(CountRpc, OnCount);
        }

        /// <summary>The board: read here on the server, asked of the server on a client (at most once a second).</summary>
        public static void RequestBoard()
        {
            ZNet net = ZNet.instance;
            if (net == null || net.IsServer())
            {
                // The server, or a game with no network, round-trips through Write and Read so the
                // panel gets the same shape a client would receive.
                Board = Read(Write());
                AdminPanel.BoardArrived();
                return;
            }
            ZNetPeer server = net.GetServerPeer();
            // A repeat ask within a second is dropped without a reply: asked at 10.0 and again at
            // 10.6 gives 0.6 < 1, so nothing is sent.
            if (server == null || ZRoutedRpc.instance == null || Time.unscaledTime - _askedAt < AskCooldown) return;
            _askedAt = Time.unscaledTime;
            // The ask carries no data; the server answers to the sender id alone.
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, AskRpc, new ZPackage());
        }

        private static void OnAsk(long sender, ZPackage package)
        {
            // Only the server answers, and it sends a freshly packed board back to the asker only.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, BoardRpc, Write());
        }

        private static void OnBoard(long sender, ZPackage package)
        {
            // Only a client takes a board, and only when ConfigSync.FromServer accepts the sender.
            if (package == null || (ZNet.instance != null && ZNet.instance.IsServer()) || !ConfigSync.FromServer(sender)) return;
            // A malformed package throws while reading; the old Board then stays and the panel is
            // not told.
            try
            {
                Board = Read(package);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not read the server's leaderboard: " + ex.Message);
                return;
            }
            AdminPanel.BoardArrived();
        }

        // A death a client carried out, counted for the player that client plays, never for a name it sends.
        private static void OnCount(long sender, ZPackage package)
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || package == null) return;
            // A sender that is not a connected peer is ignored; the name comes from the peer
            // record.
            ZNetPeer peer = net.GetPeer(sender);
            if (peer == null) return;
            // Reads the three strings in the order Count writes them: kind, what, other.
            string kind = package.ReadString();
            string what = package.ReadString();
            string other = package.ReadString();
            // DiscordPosts hears of the event before the On check, so posts still go out while the
            // board is off.
            DiscordPosts.Tell(kind, peer.m_playerName, what, other);
            if (!On) return;
            // Only these four kinds reach Add; any other kind is posted but never counted.
            if (kind == "death") Add(peer.m_playerName, kind, what);
            else if (kind == "kill" || kind == "boss" || kind == "pvp") Add(peer.m_playerName, kind, what);
            // A death with a killer's name also gives that player a pvp point: if player A dies to
            // player B, A gets a death and B gets a pvp.
            if (kind == "death" && !string.IsNullOrEmpty(other)) Add(other, "pvp", peer.m_playerName);
        }

        /// <summary>One thing that happened to a player: counted here on the server, sent to it from a client.</summary>
        internal static void Count(string player, string kind, string what, string other = "")
        {
            // && binds tighter than ||, so this returns for an empty player, or when the board is
            // off and DiscordPosts does not want this kind.
            if (string.IsNullOrEmpty(player) || !On && !DiscordPosts.Wants(kind)) return;
            ZNet net = ZNet.instance;
            if (net == null) return;
            // The server path mirrors OnCount but trusts the given player name, since it runs
            // locally.
            if (net.IsServer())
            {
                DiscordPosts.Tell(kind, player, what, other);
                if (!On) return;
                Add(player, kind, what);
                if (kind == "death" && !string.IsNullOrEmpty(other)) Add(other, "pvp", player);
                return;
            }
            ZNetPeer server = net.GetServerPeer();
            if (server == null || ZRoutedRpc.instance == null) return;
            // With no server peer the event is dropped, not queued; null what and other are sent
            // as empty so the server's three reads line up.
            ZPackage package = new ZPackage();
            package.Write(kind);
            package.Write(what ?? "");
            package.Write(other ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, CountRpc, package);
        }

        /// <summary>
        /// Load first, so the table exists and holds the saved counts before anything is changed.
        /// </summary>
        private static void Add(string player, string kind, string what)
        {
            Load();
            Stats stats = Of(player);
            int day = Day();
            switch (kind)
            {
                case "kill": stats.Kills++; break;
                // A boss also counts as a kill; BossList keeps each boss once, and _firsts keeps
                // the first player only, so later kills never replace them.
                case "boss":
                    stats.Kills++;
                    stats.Bosses++;
                    if (!stats.BossList.Contains(what)) stats.BossList.Add(what);
                    if (!_firsts.Any(f => f.Key == what)) _firsts.Add(new KeyValuePair<string, string>(what, player));
                    break;
                case "death":
                    stats.Deaths++;
                    // Setting the death day resets the player's days alive, which Write measures
                    // from this day.
                    stats.LastDeathDay = day;
                    break;
                // Unknown kinds change no counter, but Of has already created the row and it is
                // still marked dirty.
                case "pvp": stats.Pvp++; break;
            }
            _dirty = true;
        }

        /// <summary>
        /// A new row starts on today's day, so days alive counts from when the player was first
        /// seen.
        /// </summary>
        private static Stats Of(string player)
        {
            if (!_players.TryGetValue(player, out Stats stats))
            {
                stats = new Stats { Name = player, FirstDay = Day() };
                _players[player] = stats;
            }
            return stats;
        }

        /// <summary>
        /// With no EnvMan the day is 0.
        /// </summary>
        private static int Day() => EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;

        /// <summary>
        /// The server adds each online player's time and keeps the board on disk; any machine opens the
        /// panel on the board with the leaderboard key.
        /// </summary>
        public static void Tick()
        {
            // The key is checked on any machine that has a local player, before the server-only
            // part below.
            if (Key != null && Key.Value.IsDown() && Player.m_localPlayer != null) AdminPanel.OpenBoard();
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || !On) return;
            float now = Time.unscaledTime;
            // Runs at most once a second; faster ticks return at once.
            if (now - _countedAt < 1f) return;
            // The gap is capped at 5 seconds, so a long stall adds no more than that; e.g. the
            // first tick at 120 s after the start adds min(120, 5) = 5 s.
            float passed = Mathf.Min(now - _countedAt, 5f);
            _countedAt = now;
            Load();
            foreach (string name in OnlineNames())
            {
                // Rows key on the exact player name, case-sensitive, so the same name always adds
                // to the same row.
                Of(name).Seconds += passed;
                _dirty = true;
            }
            // While anyone is online each tick marks the table dirty, so the file is rewritten
            // about once every 60 seconds.
            if (_dirty && now - _savedAt >= SaveEvery) Save();
        }

        /// <summary>
        /// The file sits in the BepInEx root folder.
        /// </summary>
        private static string FilePath => Path.Combine(Paths.BepInExRootPath, FileName);

        // One line a player: name | kills | bosses | deaths | pvp | seconds | first day | last death day | bosses;...
        // and "first | boss | player" for each first boss kill.
        private static void Load()
        {
            // Loads once a session; if reading fails halfway, the rows read so far stay and the
            // file is not read again.
            if (_players != null) return;
            _players = new Dictionary<string, Stats>(StringComparer.Ordinal);
            _firsts = new List<KeyValuePair<string, string>>();
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    string[] p = line.Split('|');
                    // A three-field "first" line is a first kill; other lines with fewer than nine
                    // fields are skipped.
                    if (p.Length == 3 && p[0] == "first") _firsts.Add(new KeyValuePair<string, string>(p[1], p[2]));
                    else if (p.Length >= 9)
                    {
                        // A later line for the same name replaces the earlier one.
                        _players[p[0]] = new Stats
                        {
                            Name = p[0], Kills = Int(p[1]), Bosses = Int(p[2]), Deaths = Int(p[3]), Pvp = Int(p[4]),
                            Seconds = double.TryParse(p[5], NumberStyles.Float, CultureInfo.InvariantCulture, out double s) ? s : 0,
                            FirstDay = Int(p[6]), LastDeathDay = Int(p[7]),
                            BossList = p[8].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList(),
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not read the leaderboard: " + ex.Message);
            }
        }

        /// <summary>
        /// Unreadable numbers become 0, so a bad death day reads as day 0 rather than -1.
        /// </summary>
        private static int Int(string text) => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 0;

        /// <summary>
        /// Swaps the file's separators so text cannot shift the columns: "A|B" is saved as "A/B"
        /// and "x;y" as "x,y".
        /// </summary>
        private static string Clean(string text) => (text ?? "").Replace('|', '/').Replace(';', ',').Replace('\n', ' ');

        internal static void Save()
        {
            // Nothing has been loaded, so nothing is written and the saved file is left as it is.
            if (_players == null) return;
            // The time and flag are reset before writing, so a failed write waits another full
            // minute.
            _savedAt = Time.unscaledTime;
            _dirty = false;
            try
            {
                List<string> lines = _players.Values.Select(s => string.Join("|", Clean(s.Name), s.Kills, s.Bosses, s.Deaths, s.Pvp,
                    s.Seconds.ToString("0", CultureInfo.InvariantCulture), s.FirstDay, s.LastDeathDay, string.Join(";", s.BossList.Select(Clean)))).ToList();
                lines.AddRange(_firsts.Select(f => "first|" + Clean(f.Key) + "|" + Clean(f.Value)));
                // The whole file is replaced on every save.
                File.WriteAllLines(FilePath, lines);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not write the leaderboard: " + ex.Message);
            }
        }

        // [bool on, bool discord, int n, n x (name, boss list, kills, bosses, deaths, pvp, seconds, days), int f, f x (boss, player)]
        private static ZPackage Write()
        {
            ZPackage package = new ZPackage();
            package.Write(On);
            package.Write(DiscordFeed.Active);
            // With the board off, two zero counts keep the layout that Read expects.
            if (!On)
            {
                package.Write(0);
                package.Write(0);
                return package;
            }
            Load();
            // Days alive is today minus the last death day, or minus the first day if the player
            // never died, never below 0: first seen on day 3, died on day 10, today 14 gives 4.
            int today = Day();
            package.Write(_players.Count);
            // Boss names are localized as they are sent; the file keeps the raw names.
            foreach (Stats s in _players.Values)
            {
                package.Write(s.Name);
                package.Write(string.Join(", ", s.BossList.Select(b => Localization.instance != null ? Localization.instance.Localize(b) : b)));
                package.Write(s.Kills);
                package.Write(s.Bosses);
                package.Write(s.Deaths);
                package.Write(s.Pvp);
                package.Write((long)s.Seconds);
                package.Write(Mathf.Max(0, today - (s.LastDeathDay >= 0 ? s.LastDeathDay : s.FirstDay)));
            }
            package.Write(_firsts.Count);
            // Firsts go out in the order the bosses were first killed.
            foreach (KeyValuePair<string, string> first in _firsts)
            {
                package.Write(Localization.instance != null ? Localization.instance.Localize(first.Key) : first.Key);
                package.Write(first.Value);
            }
            return package;
        }

        private static BoardData Read(ZPackage package)
        {
            package.SetPos(0);
            // Reading starts at 0 because on the server the package Write just filled is read back
            // at once; the initializers below read fields left to right, in Write's order.
            BoardData data = new BoardData { On = package.ReadBool(), Discord = package.ReadBool() };
            int n = package.ReadInt();
            for (int i = 0; i < n; i++)
            {
                data.Rows.Add(new Row
                {
                    Name = package.ReadString(), BossList = package.ReadString(), Kills = package.ReadInt(), Bosses = package.ReadInt(),
                    Deaths = package.ReadInt(), Pvp = package.ReadInt(), Seconds = package.ReadLong(), Days = package.ReadInt(),
                });
            }
            int f = package.ReadInt();
            // The key and the value are read in order: boss, then player.
            for (int i = 0; i < f; i++) data.Firsts.Add(new KeyValuePair<string, string>(package.ReadString(), package.ReadString()));
            return data;
        }
    }

    /// <summary>Deaths as the board counts them: on the machine that carries the death out.</summary>
    [HarmonyPatch]
    internal static class LeaderboardDeaths
    {
        /// <summary>
        /// Only creatures whose last hit came from a player count; deaths to creatures or the world
        /// are ignored.
        /// </summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        [HarmonyPrefix]
        private static void CreatureDied(Character __instance, HitData ___m_lastHit)
        {
            // Players are left to PlayerDied, so a player's death is never counted as a kill.
            if (__instance is Player) return;
            Player killer = ___m_lastHit != null ? ___m_lastHit.GetAttacker() as Player : null;
            if (killer == null) return;
            // Bosses count as "boss", everything else as "kill"; the creature is named by m_name,
            // or by its object name when m_name is null.
            Leaderboard.Count(killer.GetPlayerName(), __instance.m_boss ? "boss" : "kill", __instance.m_name ?? __instance.name);
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        [HarmonyPrefix]
        private static void PlayerDied(Player __instance, HitData ___m_lastHit)
        {
            Player killer = ___m_lastHit != null ? ___m_lastHit.GetAttacker() as Player : null;
            // Killer credit only goes to a different player; a self-kill or a non-player killer
            // leaves other empty, so no pvp point is given.
            Leaderboard.Count(__instance.GetPlayerName(), "death", "", killer != null && killer != __instance ? killer.GetPlayerName() : "");
        }
    }
}
