// Stand-in for the Path of Valheiman mod (treextr.pathofvalheiman), as 001_Groundwork reaches it: a
// passive tree whose stats (set in its config) change gathering (range pickup, Cuttings seeds, air
// harvest), farming (grow time, wild regrowth, replanting, the Bed Watch hover timer), planting (mass
// planting, the wild sowing pieces of the cultivator), beehives (capacity, speed, swarming) and
// building costs. Its Harmony id is its GUID.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    [BepInPlugin(Guid, "Path of Valheiman", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "treextr.pathofvalheiman";
        public static ConfigEntry<bool> WildSowingEnabled;
        internal static ManualLogSource Log;
        internal static readonly Dictionary<Stat, ConfigEntry<float>> StatEntries = new Dictionary<Stat, ConfigEntry<float>>();
        internal static ConfigEntry<string> LockedSlots;
        private Harmony harmony;
        private float nextAirHarvest;

        private void Awake()
        {
            Log = Logger;
            WildSowingEnabled = Config.Bind("Farming", "WildSowing", true, "The cultivator sows wild forage (the sowing pieces).");
            foreach (Stat stat in Enum.GetValues(typeof(Stat)))
                StatEntries[stat] = Config.Bind("Tree", stat.ToString(), 0f, "The local player's " + stat + " from the passive tree (0: not taken).");
            Tunables.Bind(Config);
            LockedSlots = Config.Bind("ThrownSlots", "LockedSlots", "", "Hotbar columns (0-7, comma separated) kept for thrown weapons.");
            harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Plugin).Assembly);
        }

        private void Update()
        {
            WildSowing.Sync();
            if (Player.m_localPlayer == null || Time.time < nextAirHarvest) return;
            nextAirHarvest = Time.time + 1f;
            AirHarvest.Tick();
        }

        private void OnDestroy() => harmony?.UnpatchSelf();
    }

    public enum Stat
    {
        MassPickupRadius,
        Cuttings,
        MassPlant,
        WildRegrowth,
        GrowSpeed,
        Replant,
        AirHarvest,
        HiveCapacity,
        HiveSpeed,
        BuildDiscount,
    }

    /// <summary>The stats of the local player's passive tree.</summary>
    public sealed class StatSet
    {
        public float Get(Stat stat) => Plugin.StatEntries.TryGetValue(stat, out ConfigEntry<float> entry) ? Math.Max(0f, entry.Value) : 0f;

        public bool Has(Stat stat) => Get(stat) > 0f;

        /// <summary>The value raised by the stat: value × (1 + stat).</summary>
        public float Apply(Stat stat, float value) => value * (1f + Get(stat));
    }

    /// <summary>Named tuning values of the tree (chances, bonuses).</summary>
    public static class Tunables
    {
        private static readonly Dictionary<string, ConfigEntry<float>> Values = new Dictionary<string, ConfigEntry<float>>(StringComparer.Ordinal);

        internal static void Bind(ConfigFile config)
        {
            Values["cuttings.chance"] = config.Bind("Tunables", "cuttings.chance", 0.25f, "Chance that a harvest with Cuttings gives a seed.");
            Values["hive.meadow"] = config.Bind("Tunables", "hive.meadow", 0.1f, "Extra hive speed in the Meadows.");
        }

        /// <summary>The named value; an unknown name throws.</summary>
        public static float Of(string name) =>
            Values.TryGetValue(name, out ConfigEntry<float> entry) ? entry.Value : throw new KeyNotFoundException("No tunable '" + name + "'.");
    }

    /// <summary>The bonus a player's tree credits to an object's work.</summary>
    public static class Credit
    {
        /// <summary>For a valid object: the "hive" kind gets the HiveSpeed stat; other kinds get nothing.</summary>
        public static float Bonus(ZNetView view, string kind)
        {
            if (view == null || !view.IsValid()) return 0f;
            return kind == "hive" ? Gathering.S.Get(Stat.HiveSpeed) : 0f;
        }
    }

    /// <summary>Hotbar slots kept for thrown weapons: materials there are not spent on building.</summary>
    public static class ThrownSlots
    {
        public static bool Locked(ItemDrop.ItemData item)
        {
            if (item == null || item.m_gridPos.y != 0) return false;
            foreach (string column in (Plugin.LockedSlots?.Value ?? "").Split(','))
                if (int.TryParse(column.Trim(), out int x) && x == item.m_gridPos.x) return true;
            return false;
        }
    }
}

namespace Valheiman.Api
{
    /// <summary>The tree's public API for other mods.</summary>
    public static class Stats
    {
        /// <summary>Whether the local player has the named stat.</summary>
        public static bool Has(string name) =>
            Enum.TryParse(name, out PassiveTree.Stat stat) && PassiveTree.Gathering.S.Has(stat);
    }
}
