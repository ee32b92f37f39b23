using System;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The wording the panel uses for this mod's own settings: their keys are already written as
    /// titles and their descriptions as sentences, the sections lose their sort number, and the
    /// switches read On and Off.
    /// </summary>
    internal static class SettingWords
    {
        public static string Title(string key) => key ?? "";

        public static string About(string key, string raw) => raw ?? "";

        /// <summary>"3 - Building" reads "Building".</summary>
        public static string Section(string section)
        {
            string text = section ?? "";
            int dash = text.IndexOf(" - ", StringComparison.Ordinal);
            return dash > 0 && int.TryParse(text.Substring(0, dash), out _) ? text.Substring(dash + 3) : text;
        }

        public static string Choice(string value)
        {
            string text = (value ?? "").Trim();
            if (string.Equals(text, "true", StringComparison.OrdinalIgnoreCase)) return Loc.T("panel_on");
            if (string.Equals(text, "false", StringComparison.OrdinalIgnoreCase)) return Loc.T("panel_off");
            return text;
        }
    }
}
