using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class Fame
    {
        /// <summary>A person's fame, reputation and standing with each faction (1 to 5), kept per world on the server.</summary>
        private sealed class Record
        {
            public int Fame, Reputation;
            public readonly int[] Standing = new int[FactionBook.Count + 1];
        }

        private static readonly Dictionary<string, Record> People = new Dictionary<string, Record>();
        private static string _path;

        /// <summary>Fame for a deed, while faction fame is on.</summary>
        public static void Award(string personKey, int amount)
        {
            Record record = RecordOf(personKey);
            if (record != null)
            {
                record.Fame = Mathf.Max(0, record.Fame + amount);
                Save();
            }
        }

        /// <summary>Reputation (may fall); the last argument is the deed's kind, which nothing here reads.</summary>
        public static void AwardReputation(string personKey, int amount, int kind)
        {
            Record record = RecordOf(personKey);
            if (record != null)
            {
                record.Reputation += amount;
                Save();
            }
        }

        /// <summary>Standing with a faction, from -100 to 100; the last argument is the deed's kind, which nothing here reads.</summary>
        public static void AwardStanding(string personKey, int faction, int amount, int kind = 0)
        {
            Record record = FactionBook.Valid(faction) ? RecordOf(personKey) : null;
            if (record != null)
            {
                record.Standing[faction] = Mathf.Clamp(record.Standing[faction] + amount, -100, 100);
                Save();
            }
        }

        /// <summary>A person's standing with a faction; 0 for one never heard of.</summary>
        public static int StandingOf(string personKey, int faction)
        {
            EnsureLoaded();
            return FactionBook.Valid(faction) && personKey != null && People.TryGetValue(personKey, out Record record) ? record.Standing[faction] : 0;
        }

        /// <summary>A person's fame and reputation; 0 for one never heard of.</summary>
        public static (int fame, int reputation) Of(string personKey)
        {
            EnsureLoaded();
            return personKey != null && People.TryGetValue(personKey, out Record record) ? (record.Fame, record.Reputation) : (0, 0);
        }

        private static Record RecordOf(string personKey)
        {
            // Standing is also what the treaties trade in, so it is kept while diplomacy is on.
            if (!(Factions.FameEnabled is { Value: true } || Diplomacy.On) || string.IsNullOrEmpty(personKey) || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return null;
            }
            EnsureLoaded();
            if (!People.TryGetValue(personKey, out Record record))
            {
                People[personKey] = record = new Record();
            }
            return record;
        }

        internal static void Forget()
        {
            _path = null;
            People.Clear();
        }

        private static void EnsureLoaded()
        {
            World world = ZNet.World;
            string path = world != null ? System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "midgardplus-fame-" + world.m_name + ".txt") : null;
            if (path == _path)
            {
                return;
            }
            _path = path;
            People.Clear();
            if (path == null || !System.IO.File.Exists(path))
            {
                return;
            }
            // key|fame|reputation|standing 1..5
            foreach (string line in System.IO.File.ReadAllLines(path))
            {
                string[] parts = line.Split('|');
                if (parts.Length != 3 + FactionBook.Count)
                {
                    continue;
                }
                Record record = new Record();
                int.TryParse(parts[1], out record.Fame);
                int.TryParse(parts[2], out record.Reputation);
                for (int f = 1; f <= FactionBook.Count; f++)
                {
                    int.TryParse(parts[2 + f], out record.Standing[f]);
                }
                People[parts[0]] = record;
            }
        }

        private static void Save()
        {
            if (_path == null)
            {
                return;
            }
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, Record> person in People)
            {
                lines.Add(person.Key + "|" + person.Value.Fame + "|" + person.Value.Reputation + "|" + string.Join("|", System.Linq.Enumerable.Skip(person.Value.Standing, 1)));
            }
            System.IO.File.WriteAllLines(_path, lines);
        }

        /// <summary>A person's key: their character's name, the same on every machine; empty when unknown.</summary>
        public static string KeyOf(Player player)
        {
            return player != null ? (player.GetPlayerName() ?? "") : "";
        }

        /// <summary>The key of the person a peer plays (the host's own uid is its local player).</summary>
        public static string KeyOf(long sender)
        {
            if (ZNet.instance == null)
            {
                return "";
            }
            if (sender == ZNet.GetUID())
            {
                return KeyOf(Player.m_localPlayer);
            }
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            return peer != null ? (peer.m_playerName ?? "") : "";
        }

        /// <summary>The key of the person playing a character, by the peer whose character it is.</summary>
        public static string KeyOf(ZDOID who)
        {
            if (who.IsNone() || ZNet.instance == null)
            {
                return "";
            }
            Player local = Player.m_localPlayer;
            ZNetView view = local != null ? local.GetComponent<ZNetView>() : null;
            if (view != null && view.IsValid() && view.GetZDO().m_uid == who)
            {
                return KeyOf(local);
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer.m_characterID == who)
                {
                    return peer.m_playerName ?? "";
                }
            }
            return "";
        }
    }
}
