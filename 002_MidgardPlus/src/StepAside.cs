using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;

namespace MidgardPlus
{
    /// <summary>
    /// Steps a feature aside while another loaded mod does the same job, so the two do not both run it.
    /// A feature is known by an id: one the code asks about (<see cref="AsideMod"/>), or a setting whose key it
    /// asks about (<see cref="IsAside"/>). Another plugin whose GUID or name holds the id (letters and digits
    /// only, any case) does that job. "Step aside for other mods" off, or the id on "Never step aside for",
    /// keeps both running.
    /// </summary>
    public static class StepAside
    {
        /// <summary>A feature another mod also does.</summary>
        public sealed class Hit
        {
            public string Id;
            public string Mod;
            /// <summary>Kept running beside the other mod, on the player's word.</summary>
            public bool Kept;
            internal string Key;
        }

        private static readonly List<Hit> Hits = new List<Hit>();
        private static readonly HashSet<string> AskedIds = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> AskedKeys = new Dictionary<string, string>(StringComparer.Ordinal);
        private static int _pluginsSeen = -1;
        private static string _settingsSeen;

        /// <summary>What was found the last time the other mods were checked.</summary>
        public static IReadOnlyList<Hit> Current => Hits;

        /// <summary>Checks the other mods again when the loaded plugins or the step-aside settings changed.</summary>
        public static void Check()
        {
            string settings = (Plugin.StepAsideForOtherMods?.Value ?? true) + "|" + (Plugin.NeverStepAsideFor?.Value ?? "");
            int plugins = Chainloader.PluginInfos.Count;
            if (plugins == _pluginsSeen && settings == _settingsSeen) return;
            _pluginsSeen = plugins;
            _settingsSeen = settings;

            bool stepAside = Plugin.StepAsideForOtherMods == null || Plugin.StepAsideForOtherMods.Value;
            HashSet<string> keep = new HashSet<string>((Plugin.NeverStepAsideFor?.Value ?? "").Split(',', ';')
                .Select(x => x.Trim().ToLowerInvariant()).Where(x => x.Length > 0));

            foreach (Hit old in Hits)
            {
                if (old.Key != null) ConfigSync.SetStepAside(old.Key, false);
            }
            Hits.Clear();

            List<(string id, string key)> features = AskedIds.Select(id => (id, (string)null))
                .Concat(AskedKeys.Select(k => (k.Value, k.Key))).ToList();
            foreach ((string id, string key) in features)
            {
                string mod = OtherModFor(id);
                if (mod == null) continue;
                Hit hit = new Hit { Id = id, Mod = mod, Key = key, Kept = !stepAside || keep.Contains(id) };
                Hits.Add(hit);
                if (!hit.Kept && key != null) ConfigSync.SetStepAside(key, true);
            }
        }

        /// <summary>Whether the setting of that key is held aside for another mod.</summary>
        public static bool IsAside(string key)
        {
            if (key == null) return false;
            if (!AskedKeys.ContainsKey(key))
            {
                AskedKeys[key] = IdOfKey(key);
                _pluginsSeen = -1;
            }
            return Hits.Any(h => h.Key == key && !h.Kept);
        }

        /// <summary>The other mod doing the job of that feature, or null while this mod does it.</summary>
        public static string AsideMod(string featureId)
        {
            if (featureId == null) return null;
            if (AskedIds.Add(featureId)) _pluginsSeen = -1;
            return Hits.FirstOrDefault(h => h.Id == featureId && !h.Kept)?.Mod;
        }

        /// <summary>The mod a setting is held aside for: null when none, "" when it has no name.</summary>
        public static string AsideModFor(string key)
        {
            Hit hit = Hits.FirstOrDefault(h => h.Key == key && !h.Kept);
            return hit == null ? null : hit.Mod ?? "";
        }

        /// <summary>The feature's name for the list of findings.</summary>
        public static string FeatureName(Hit hit)
        {
            if (hit == null) return "";
            if (hit.Key != null)
            {
                int at = hit.Key.IndexOf('/');
                return at < 0 ? hit.Key : hit.Key.Substring(at + 1);
            }
            return hit.Id.Replace('_', ' ');
        }

        private static string IdOfKey(string key)
        {
            int at = key.IndexOf('/');
            return (at < 0 ? key : key.Substring(at + 1)).ToLowerInvariant().Replace(' ', '_');
        }

        private static string Plain(string s) => new string((s ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

        private static string OtherModFor(string id)
        {
            string want = Plain(id);
            if (want.Length == 0) return null;
            foreach (BepInEx.PluginInfo info in Chainloader.PluginInfos.Values)
            {
                if (info?.Metadata == null || info.Metadata.GUID == "midgardplus") continue;
                if (Plain(info.Metadata.GUID).Contains(want) || Plain(info.Metadata.Name).Contains(want))
                {
                    return info.Metadata.Name ?? info.Metadata.GUID;
                }
            }
            return null;
        }
    }
}
