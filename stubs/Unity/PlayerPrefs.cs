// Stand-in for the Unity engine's PlayerPrefs: values kept by key for this machine, in a file under
// Application.persistentDataPath once Save is called (and read back from it on first use).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public static partial class PlayerPrefs { }
}

namespace UnityEngine
{
    public static partial class PlayerPrefs
    {
        private static Dictionary<string, string> s_values;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.txt");

        private static Dictionary<string, string> Values
        {
            get
            {
                if (s_values != null) return s_values;
                s_values = new Dictionary<string, string>(StringComparer.Ordinal);
                try
                {
                    if (File.Exists(FilePath))
                        foreach (string line in File.ReadAllLines(FilePath))
                        {
                            int at = line.IndexOf('\t');
                            if (at > 0) s_values[Uri.UnescapeDataString(line.Substring(0, at))] = Uri.UnescapeDataString(line.Substring(at + 1));
                        }
                }
                catch (IOException) { }
                return s_values;
            }
        }

        public static int GetInt(string remembered, int p1) =>
            Values.TryGetValue(remembered, out string v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : p1;
        public static void SetInt(string remembered, int p1) => Values[remembered] = p1.ToString(CultureInfo.InvariantCulture);
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out string v) ? v : defaultValue;
        public static void SetString(string key, string value) => Values[key] = value ?? "";
        public static bool HasKey(string key) => Values.ContainsKey(key);

        /// <summary>
        /// Nothing reaches the file except through this call, and write errors are swallowed; Unity
        /// also writes the preferences on its own when the application quits.
        /// </summary>
        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(Application.persistentDataPath);
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, string> pair in Values) lines.Add(Uri.EscapeDataString(pair.Key) + "\t" + Uri.EscapeDataString(pair.Value));
                File.WriteAllLines(FilePath, lines);
            }
            catch (IOException) { }
        }
    }
}
