using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The admin console's back end: every line the panel's buttons and the "midgardplus" console
    /// command send, the spawner, the record of what was run, the commands the server turned off or
    /// runs on join, cheats for a remote admin, and the map's teleport click.
    /// </summary>
    internal static class AdminTools
    {
        public enum Source { Panel, Console }

        // Bound in the start (Plugin.Bind.Admin.cs).
        internal static Synced<bool> RemoteDevcommands;
        internal static Synced<bool> ConsoleCommands;
        internal static Synced<string> TurnedOff;
        internal static ConfigEntry<string> OnJoin;
        internal static ConfigEntry<bool> CursorCoordinates;
        internal static ConfigEntry<KeyboardShortcut> TeleportKey;

        private const int RecentKept = 20;
        private const float SpawnReach = 3f;
        private static readonly List<string> Recent = new List<string>();
        private static bool _inTerminal;
        private static ZNet _joinedTo;
        private static readonly Func<Minimap, Vector3, Vector3> MapPoint = SafeAccess.Call<Func<Minimap, Vector3, Vector3>>(typeof(Minimap), "ScreenToWorldPoint");

        /// <summary>What was spawned, newest first.</summary>
        public static IEnumerable<string> RecentlySpawned => Recent;

        /// <summary>Runs one line: the panel's own commands, the mod's verbs, else the game's console.</summary>
        public static void Execute(string text, Source source)
        {
            string line = (text ?? "").Trim();
            if (line.Length == 0)
            {
                return;
            }
            if (source == Source.Console && IsTurnedOff(line))
            {
                Refused(line);
                return;
            }
            AdminPanel.RunClassic(line);
        }

        /// <summary>An audit line for a command run here, with what came back.</summary>
        public static void Record(string line, string result = null)
        {
            bool here = ZNet.instance == null || ZNet.instance.IsServer();
            AdminPanel.AuditCommand(AdminPanel.LocalName(), AdminLock.LocalFullId(), line, result ?? "", here ? "cmd" : "local");
        }

        /// <summary>
        /// Spawns count copies of a prefab in front of the local player: creatures at the level given
        /// (tamed, or with a creature trait, when asked), items at that quality up to their cap.
        /// </summary>
        public static int Spawn(GameObject prefab, int count, int level, bool tamed = false, int trait = 0, int spread = 0)
        {
            Player me = Player.m_localPlayer;
            if (me == null || prefab == null)
            {
                return 0;
            }
            int done = 0;
            float reach = spread > 0 ? spread : SpawnReach;
            for (int i = 0; i < Mathf.Max(0, count); i++)
            {
                Vector3 at = me.transform.position + me.transform.forward * 2f
                    + new Vector3(UnityEngine.Random.Range(-reach, reach), 0f, UnityEngine.Random.Range(-reach, reach)) * (count > 1 ? 1f : 0f);
                GameObject made = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                if (made == null)
                {
                    continue;
                }
                Character creature = made.GetComponent<Character>();
                if (creature != null)
                {
                    if (level > 1)
                    {
                        creature.SetLevel(level);
                    }
                    if (tamed)
                    {
                        MonsterAI ai = made.GetComponent<MonsterAI>();
                        if (ai != null) ai.MakeTame();
                    }
                    ZNetView view = made.GetComponent<ZNetView>();
                    if (trait > 0 && view != null && view.IsValid())
                    {
                        view.GetZDO().Set(Affixes.Key, Mathf.Clamp(trait, 0, 4));
                    }
                }
                ItemDrop drop = made.GetComponent<ItemDrop>();
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                {
                    drop.m_itemData.m_quality = Mathf.Clamp(level, 1, Mathf.Max(1, drop.m_itemData.m_shared.m_maxQuality));
                }
                done++;
            }
            Recent.Remove(prefab.name);
            Recent.Insert(0, prefab.name);
            if (Recent.Count > RecentKept)
            {
                Recent.RemoveRange(RecentKept, Recent.Count - RecentKept);
            }
            return done;
        }

        /// <summary>A line handed to the game's console as if typed there.</summary>
        public static void RunInTerminal(string text)
        {
            if (Console.instance == null)
            {
                return;
            }
            _inTerminal = true;
            try
            {
                Console.instance.TryRunCommand(text, false, true);
            }
            finally
            {
                _inTerminal = false;
            }
        }

        /// <summary>A remote admin has no cheat switch of its own; with "Admin devcommands" on, cheats count as on.</summary>
        public static bool CheatsForRemoteAdmin()
        {
            return RemoteDevcommands != null && RemoteDevcommands.Value && AdminPanel.RemoteAdmin();
        }

        /// <summary>
        /// A line typed in the console: one the server turned off goes no further; an admin's line is
        /// recorded. True lets the game run it.
        /// </summary>
        public static bool FromTerminal(Terminal instance, string text)
        {
            if (_inTerminal || !(instance is Console))
            {
                return true;
            }
            string line = (text ?? "").Trim();
            if (line.Length == 0)
            {
                return true;
            }
            if (IsTurnedOff(line))
            {
                Refused(line);
                return false;
            }
            if (AdminPanel.AdminAvailable)
            {
                Record(line, "console");
            }
            return true;
        }

        /// <summary>The mod's "midgardplus" console command, with "Admin console commands" on.</summary>
        public static void RegisterConsole()
        {
            if (ConsoleCommands != null && !ConsoleCommands.Value)
            {
                return;
            }
            new Terminal.ConsoleCommand("midgardplus", "MidgardPlus admin: midgardplus <verb>, the verbs of the admin panel",
                args => Execute(args.FullLine, Source.Console));
        }

        /// <summary>With the teleport key held, a click on the large map takes an admin there.</summary>
        public static bool MapClicked(Minimap instance)
        {
            if (instance == null || !MapModifierHeld() || !AdminPanel.AdminAvailable || MapPoint == null)
            {
                return false;
            }
            Player me = Player.m_localPlayer;
            if (me == null)
            {
                return false;
            }
            Vector3 point = MapPoint(instance, Input.mousePosition);
            me.TeleportTo(point, me.transform.rotation, true);
            Record("teleport " + Mathf.RoundToInt(point.x) + " " + Mathf.RoundToInt(point.z), "map");
            return true;
        }

        public static bool MapModifierHeld()
        {
            if (TeleportKey == null || TeleportKey.Value.MainKey == KeyCode.None)
            {
                return false;
            }
            KeyboardShortcut key = TeleportKey.Value;
            return Input.GetKey(key.MainKey) && key.Modifiers.All(Input.GetKey);
        }

        /// <summary>The map's fog was reset or loaded.</summary>
        public static void MapFogTouched()
        {
            Plugin.Detail("The map's explored fog was reset or loaded.");
        }

        /// <summary>The lines of "Admin commands on join", run once for an admin after each join.</summary>
        internal static void Tick()
        {
            ZNet net = ZNet.instance;
            if (net == null || Player.m_localPlayer == null || net == _joinedTo)
            {
                return;
            }
            if (!net.IsServer() && net.GetServerPeer() == null)
            {
                return;
            }
            _joinedTo = net;
            if (OnJoin == null || string.IsNullOrWhiteSpace(OnJoin.Value) || !AdminPanel.AdminAvailable)
            {
                return;
            }
            foreach (string line in OnJoin.Value.Split(new[] { ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Execute(line, Source.Console);
            }
        }

        private static bool IsTurnedOff(string line)
        {
            if (TurnedOff == null || string.IsNullOrWhiteSpace(TurnedOff.Value))
            {
                return false;
            }
            string word = line.Split(' ')[0].ToLowerInvariant();
            return TurnedOff.Value.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Any(w => string.Equals(w.Trim(), word, StringComparison.OrdinalIgnoreCase));
        }

        private static void Refused(string line)
        {
            string word = line.Split(' ')[0];
            string said = Loc.T("admin_cmd_turned_off", word);
            if (Console.instance != null) Console.instance.AddString(said);
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, said);
            Record(line, "turned off");
        }
    }
}
