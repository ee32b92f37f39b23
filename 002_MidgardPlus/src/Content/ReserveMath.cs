using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MidgardPlus.Content
{
    /// <summary>The "name:number" lists the reserve and station settings are written in, and the key they are matched by.</summary>
    internal static partial class ReserveMath
    {
        /// <summary>
        /// Entries split with commas (or semicolons, or line breaks), each a name, a colon and a whole
        /// number. Names are squashed; a name written twice keeps the later number. An entry that does not
        /// read goes into <paramref name="unread"/> as written.
        /// </summary>
        public static Dictionary<string, int> Parse(string raw, List<string> unread)
        {
            var table = new Dictionary<string, int>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(raw)) return table;
            foreach (string part in raw.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string entry = part.Trim();
                if (entry.Length == 0) continue;
                int colon = entry.LastIndexOf(':');
                string key = colon > 0 ? Squash(entry.Substring(0, colon)) : "";
                if (key.Length == 0 || !int.TryParse(entry.Substring(colon + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
                {
                    unread?.Add(entry);
                    continue;
                }
                table[key] = number;
            }
            return table;
        }

        /// <summary>The key a name is matched by: its letters and digits, lower case ("Tar Collector" and "tar_collector" are "tarcollector").</summary>
        public static string Squash(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            var sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }
    }
}
