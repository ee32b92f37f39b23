using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace MidgardPlus
{
    /// <summary>
    /// The mod's texts by key. The English table ships with the part (Loc.en.txt, one "key = text" a line);
    /// a text holds {0}, {1}... for its arguments. A key with no text in the player's language falls back to
    /// English, and a key with no text at all shows as the key itself.
    /// </summary>
    public static class Loc
    {
        private const string English = "English";
        private static readonly Dictionary<string, Dictionary<string, string>> Tables =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> Registered = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>The player's language, as the game names it.</summary>
        public static string Current()
        {
            string language = Localization.instance?.GetSelectedLanguage();
            return string.IsNullOrEmpty(language) ? English : language;
        }

        /// <summary>Whether a language's table holds the key.</summary>
        public static bool Has(string language, string key) => key != null && Table(language).ContainsKey(key);

        /// <summary>The English text of a key.</summary>
        public static string En(string key) => Table(English).TryGetValue(key ?? "", out string text) ? text : key;

        /// <summary>The text of a key in the player's language, its arguments filled in.</summary>
        public static string T(string key, params object[] args) => Format(Raw(key), args);

        /// <summary>
        /// The text for a count: "key_one" for one (when the table has it), "key" otherwise; {0} is the
        /// count and {1}... the other arguments.
        /// </summary>
        public static string Plural(string key, long n, params object[] args)
        {
            string text = n == 1 && Lookup(key + "_one", out string one) ? one : Raw(key);
            object[] all = new object[(args?.Length ?? 0) + 1];
            all[0] = n;
            if (args != null) Array.Copy(args, 0, all, 1, args.Length);
            return Format(text, all);
        }

        /// <summary>A "$" token for the game's own names (item and piece names), its text registered with the game.</summary>
        public static string Token(string key)
        {
            string word = "mp_" + key;
            if (Localization.instance != null && Registered.Add(word + "|" + Current()))
            {
                Localization.instance.AddWord(word, Raw(key));
            }
            return "$" + word;
        }

        private static string Raw(string key)
        {
            if (key == null) return "";
            return Lookup(key, out string text) ? text : key;
        }

        private static bool Lookup(string key, out string text)
        {
            if (Table(Current()).TryGetValue(key, out text)) return true;
            return Table(English).TryGetValue(key, out text);
        }

        private static string Format(string text, object[] args)
        {
            if (args == null || args.Length == 0) return text;
            try
            {
                return string.Format(CultureInfo.InvariantCulture, text, args);
            }
            catch (FormatException)
            {
                return text;
            }
        }

        private static Dictionary<string, string> Table(string language)
        {
            language = string.IsNullOrEmpty(language) ? English : language;
            lock (Tables)
            {
                if (Tables.TryGetValue(language, out Dictionary<string, string> table)) return table;
                table = new Dictionary<string, string>(StringComparer.Ordinal);
                Tables[language] = table;
                string name = "MidgardPlus.Loc." + (language == English ? "en" : language) + ".txt";
                using (Stream stream = typeof(Loc).Assembly.GetManifestResourceStream(name))
                {
                    if (stream == null) return table;
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            int at = line.IndexOf(" = ", StringComparison.Ordinal);
                            if (line.StartsWith("#") || at <= 0) continue;
                            table[line.Substring(0, at).Trim()] = line.Substring(at + 3).Replace("\\n", "\n");
                        }
                    }
                }
                return table;
            }
        }
    }
}
