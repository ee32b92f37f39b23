using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The side a person has sworn to (0 is unsworn). A player asks the server to swear (MidgardPlus_OathAsk with the
    /// faction), the server keeps the oath in the world's record, saved beside the village record, and answers
    /// (MidgardPlus_OathResult with the side now held). The record is by person key, so it follows the character.
    /// </summary>
    internal static partial class Oaths
    {
        /// <summary>"Faction oaths": players may swear to a side.</summary>
        internal static Synced<bool> Enabled;

        public static bool On => Enabled is { Value: true };

        /// <summary>The side this machine's player holds, as the server last answered.</summary>
        internal static int Mine { get; private set; }

        private static readonly Dictionary<string, int> Sworn = new Dictionary<string, int>(StringComparer.Ordinal);
        private static string _path;

        public static readonly Action<long, ZPackage> OnAsk = Ask;
        public static readonly Action<long, ZPackage> OnResult = Result;

        public static string Name(int attackers) { return FactionBook.Name(attackers); }

        public static int Of(Player person) { return RecordOf(Fame.KeyOf(person)); }

        public static int RecordOf(long sender) { return RecordOf(Fame.KeyOf(sender)); }

        public static int RecordOf(ZDOID character) { return RecordOf(Fame.KeyOf(character)); }

        public static int RecordOf(string personKey)
        {
            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                // A client knows only its own oath.
                return Player.m_localPlayer != null && personKey == Fame.KeyOf(Player.m_localPlayer) ? Mine : 0;
            }
            EnsureLoaded();
            return !string.IsNullOrEmpty(personKey) && Sworn.TryGetValue(personKey, out int side) ? side : 0;
        }

        /// <summary>This machine's player swears to a side (0 breaks the oath); the server answers.</summary>
        internal static void Swear(int faction)
        {
            if (ZNet.instance == null)
            {
                return;
            }
            ZPackage ask = new ZPackage();
            ask.Write(faction);
            if (ZNet.instance.IsServer())
            {
                Ask(ZNet.GetUID(), new ZPackage(ask.GetArray()));
                return;
            }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server != null && ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, "MidgardPlus_OathAsk", ask);
            }
        }

        /// <summary>Server: records the oath when oaths are on and the side takes part, and answers with the side held.</summary>
        private static void Ask(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null)
            {
                return;
            }
            int faction = package.ReadInt();
            string key = Fame.KeyOf(sender);
            if (On && !string.IsNullOrEmpty(key) && (faction == 0 || FactionBook.Active(faction)))
            {
                EnsureLoaded();
                if (faction == 0)
                {
                    Sworn.Remove(key);
                }
                else
                {
                    Sworn[key] = faction;
                }
                Save();
                Plugin.Log.LogInfo(key + " is now sworn to " + (faction == 0 ? "nobody" : Name(faction)) + ".");
            }
            ZPackage answer = new ZPackage();
            answer.Write(RecordOf(key));
            if (sender == ZNet.GetUID())
            {
                Result(sender, new ZPackage(answer.GetArray()));
            }
            else if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "MidgardPlus_OathResult", answer);
            }
        }

        /// <summary>The server's answer: the side this player now holds.</summary>
        private static void Result(long sender, ZPackage package)
        {
            if (package == null || !ConfigSync.FromServer(sender))
            {
                return;
            }
            Mine = package.ReadInt();
        }

        private static void EnsureLoaded()
        {
            World world = ZNet.World;
            if (world == null)
            {
                return;
            }
            string path = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "midgardplus-oaths-" + world.m_name + ".txt");
            if (path == _path)
            {
                return;
            }
            _path = path;
            Sworn.Clear();
            if (!System.IO.File.Exists(path))
            {
                return;
            }
            foreach (string line in System.IO.File.ReadAllLines(path))
            {
                int bar = line.LastIndexOf('|');
                if (bar > 0 && int.TryParse(line.Substring(bar + 1), out int side) && FactionBook.Valid(side))
                {
                    Sworn[line.Substring(0, bar)] = side;
                }
            }
        }

        private static void Save()
        {
            if (_path == null)
            {
                return;
            }
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, int> oath in Sworn)
            {
                lines.Add(oath.Key + "|" + oath.Value);
            }
            System.IO.File.WriteAllLines(_path, lines);
        }

        /// <summary>A closed world's oaths are forgotten here; they stay in its record.</summary>
        internal static void Reset()
        {
            _path = null;
            Sworn.Clear();
            Mine = 0;
        }
    }
}
