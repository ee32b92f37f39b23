using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Server or host: a leviathan (or the Ashlands' lava one) that dives away or is mined out while this is on is
    /// noted, in midgardplus-leviathans-&lt;world&gt;.txt beside the settings. Once no player has been within 100 m of
    /// the spot for its days (World recovery days per place for Leviathan or LeviathanLava, else one day), a fresh
    /// one rises where it lay, unless something a player built, a ship or a grave is within 30 m or a player is
    /// within 100 m to watch.
    /// </summary>
    [HarmonyPatch]
    internal static partial class LeviathanReturn
    {
        public static Synced<bool> Enabled;

        private const float Near = 100f, Clear = 30f, DefaultDays = 1f;

        private sealed class Spot
        {
            internal string Prefab;
            internal Vector3 At;
            internal float Turn;
            internal double LastNear;
        }

        private static readonly List<Spot> Spots = new List<Spot>();
        private static string _world;
        private static float _next;

        private static bool Runs => Enabled != null && Enabled.Value && ZNet.instance != null && ZNet.instance.IsServer();

        private static double Now => ZNet.instance.GetTimeSeconds();

        private static string FileOf(string world) => Path.Combine(Paths.ConfigPath, "midgardplus-leviathans-" + world + ".txt");

        /// <summary>The server sees every destroy, its own and the clients': a leviathan's is noted.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
        private static void Noted(ZDOMan __instance, ZDOID uid)
        {
            ZDO zdo = Runs ? __instance.GetZDO(uid) : null;
            GameObject prefab = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            if (prefab == null || prefab.GetComponent<Leviathan>() == null)
            {
                return;
            }
            Load();
            Spots.Add(new Spot { Prefab = prefab.name, At = zdo.GetPosition(), Turn = zdo.GetRotation().eulerAngles.y, LastNear = Now });
            Save();
        }

        internal static void Tick()
        {
            if (!Runs || Time.time < _next)
            {
                return;
            }
            _next = Time.time + 5f;
            Load();
            List<Vector3> players = ZNet.instance.GetPeers().Select(p => p.m_refPos).ToList();
            if (Player.m_localPlayer != null) players.Add(Player.m_localPlayer.transform.position);
            double day = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1200.0;
            foreach (Spot spot in Spots.ToList())
            {
                if (players.Any(p => Vector3.Distance(p, spot.At) < Near))
                {
                    spot.LastNear = Now;
                }
                else if (Now - spot.LastNear >= Days(spot.Prefab) * day && !Blocked(spot.At) && ZNetScene.instance.GetPrefab(spot.Prefab) is GameObject prefab)
                {
                    UnityEngine.Object.Instantiate(prefab, spot.At, Quaternion.Euler(0f, spot.Turn, 0f));
                    Spots.Remove(spot);
                    Save();
                    Plugin.Log.LogInfo("A " + spot.Prefab + " rose again at " + Mathf.RoundToInt(spot.At.x) + ", " + Mathf.RoundToInt(spot.At.z) + ".");
                }
            }
        }

        /// <summary>The place's own wait from World recovery days per place ("Leviathan=5"), else the default.</summary>
        private static float Days(string place)
        {
            foreach (string raw in (WorldRecovery.PlaceDays?.Value ?? "").Split(','))
            {
                string[] pair = raw.Split('=');
                if (pair.Length == 2 && pair[0].Trim().Equals(place, StringComparison.OrdinalIgnoreCase)
                    && float.TryParse(pair[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float days)) return days;
            }
            return DefaultDays;
        }

        private static bool Blocked(Vector3 at) =>
            UnityEngine.Object.FindObjectsOfType<Piece>().Any(p => p.GetCreator() != 0L && Vector3.Distance(p.transform.position, at) < Clear)
            || UnityEngine.Object.FindObjectsOfType<Ship>().Any(s => Vector3.Distance(s.transform.position, at) < Clear)
            || UnityEngine.Object.FindObjectsOfType<TombStone>().Any(t => Vector3.Distance(t.transform.position, at) < Clear);

        private static void Load()
        {
            string world = ZNet.instance.GetWorldName();
            if (_world == world)
            {
                return;
            }
            _world = world;
            Spots.Clear();
            string file = FileOf(world);
            foreach (string line in File.Exists(file) ? File.ReadAllLines(file) : new string[0])
            {
                string[] f = line.Split('|');
                if (f.Length == 6) Spots.Add(new Spot { Prefab = f[0], At = new Vector3(Read(f[1]), Read(f[2]), Read(f[3])), Turn = Read(f[4]), LastNear = double.Parse(f[5], CultureInfo.InvariantCulture) });
            }
        }

        private static float Read(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        private static void Save()
        {
            File.WriteAllLines(FileOf(_world), Spots.Select(s => string.Join("|", s.Prefab, s.At.x.ToString(CultureInfo.InvariantCulture), s.At.y.ToString(CultureInfo.InvariantCulture),
                s.At.z.ToString(CultureInfo.InvariantCulture), s.Turn.ToString(CultureInfo.InvariantCulture), s.LastNear.ToString("R", CultureInfo.InvariantCulture))));
        }
    }
}
