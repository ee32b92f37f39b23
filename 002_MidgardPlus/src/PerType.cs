/*
 * Turns a free-text setting such as "Carrot=0.5; Wood=2" into per-name multipliers and answers
 * lookups with 1 when nothing matches. Each setting name keeps one parsed table, rebuilt whenever
 * the raw text changes, and a per-prefab answer cache that is thrown away with it. Names on both
 * sides are compared after Squash, so spacing, underscores, case and "(Clone)" do not matter.
 * Cached asks a caller-supplied alias function for candidate names and only stores answers once
 * Localization exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus
{
    static class PerType
    {
        /// <summary>
        /// Raw is the text the table was parsed from, Values the parsed multipliers, and Cache the
        /// answers per prefab name.
        /// </summary>
        private sealed class Table
        {
            public string Raw;
            public Dictionary<string, float> Values;
            public Dictionary<string, float> Cache;
        }

        private static readonly Dictionary<string, Table> Tables =
            new Dictionary<string, Table>(StringComparer.Ordinal);

        internal static bool IsEmpty(Synced<string> setting) =>
            setting == null || string.IsNullOrWhiteSpace(setting.Value);

        internal static float For(Synced<string> setting, string settingName,
            params string[] names)
        {
            // An empty setting means no change, so the neutral multiplier 1 is returned.
            if (IsEmpty(setting)) return 1f;
            var table = TableFor(setting.Value, settingName);
            return Lookup(table, names);
        }

        // Keyed by the prefab name, so each prefab is looked up once per setting value.
        internal static float Cached<T>(Synced<string> setting, string settingName,
            GameObject gameObject, T source, Func<GameObject, T, string, string[]> aliases)
        {
            // The alias function receives the game object, the source and the prefab name, and
            // returns the names to try in order.
            if (IsEmpty(setting)) return 1f;
            var table = TableFor(setting.Value, settingName);
            string key = PrefabName(gameObject);
            float answer;
            if (table.Cache.TryGetValue(key, out answer)) return answer;
            answer = Lookup(table, aliases(gameObject, source, key));
            // Only remember it once there is something to localize with; at startup there
            // is no Localization yet, and a name captured then stays stale for good.
            if (Localization.instance != null) table.Cache[key] = answer;
            return answer;
        }

        private static Table TableFor(string raw, string settingName)
        {
            // A changed raw value replaces the whole table, which also discards every cached
            // answer made from the old text.
            if (!Tables.TryGetValue(settingName, out var table) || table.Raw != raw)
            {
                table = new Table
                {
                    Raw = raw,
                    Values = Parse(raw, settingName),
                    Cache = new Dictionary<string, float>(StringComparer.Ordinal),
                };
                Tables[settingName] = table;
            }
            return table;
        }

        private static float Lookup(Table table, string[] names)
        {
            // Any name that matches wins, in the order given.
            foreach (string name in names)
            {
                // Empty keys after squashing are skipped so they never match anything.
                string key = Squash(name);
                if (key.Length > 0 && table.Values.TryGetValue(key, out float value))
                    return value;
            }
            return 1f;
        }

        private static Dictionary<string, float> Parse(string raw, string settingName)
        {
            var result = new Dictionary<string, float>(StringComparer.Ordinal);
            // Entries may be separated by commas, semicolons or newlines.
            foreach (string chunk in raw.Split(',', ';', '\n'))
            {
                string text = chunk.Trim();
                if (text.Length == 0) continue;
                // Either = or : separates name from value; a separator at position 0 or none at
                // all is rejected.
                int split = text.IndexOfAny(new[] { '=', ':' });
                // A trailing x is allowed, so "Carrot=0.5x" reads as 0.5; negative values are
                // rejected with a warning.
                if (split <= 0 || !float.TryParse(text.Substring(split + 1).Trim().TrimEnd('x', 'X'),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out float value) || value < 0f)
                {
                    Plugin.Log.LogWarning($"{settingName}: couldn't read \"{text}\". Write it like Carrot=0.5, with a dot for decimals.");
                    continue;
                }
                string key = Squash(text.Substring(0, split));
                // A name that squashes to nothing is dropped without a warning.
                if (key.Length == 0) continue;
                // Values are held between 0.01 and 100, so "Wood=250" becomes 100; a repeated name
                // keeps its last value.
                result[key] = Mathf.Clamp(value, 0.01f, 100f);
            }
            return result;
        }

        // "EltaDor Hammer" and "EltaDor_Hammer" are the same piece.
        private static readonly Regex NotLetters = new Regex("[^A-Za-z0-9]");
        /// <summary>
        /// Example: "EltaDor_Hammer(Clone)" becomes "eltadorhammer"; letters outside A-Z are
        /// removed as well.
        /// </summary>
        internal static string Squash(string text) =>
            NotLetters.Replace((text ?? "").Replace("(Clone)", ""), "").ToLowerInvariant();

        // "eltador_workbench" with the family removed is "workbench".
        internal static string Without(string text, string word) => Squash(text).Replace(word, "");

        internal static string Localized(string token)
        {
            // Null or empty tokens give an empty string.
            if (string.IsNullOrEmpty(token)) return "";
            // Without Localization, or if Localize throws, the token is returned unchanged.
            try
            { return Localization.instance != null ? Localization.instance.Localize(token) : token; }
            catch (Exception) { return token; }
        }

        /// <summary>
        /// A null object yields an empty name, which Cached still uses as its cache key.
        /// </summary>
        internal static string PrefabName(GameObject gameObject) =>
            gameObject == null ? "" : Utils.GetPrefabName(gameObject);
    }
}
