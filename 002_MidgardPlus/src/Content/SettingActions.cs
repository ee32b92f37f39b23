using System;
using System.Linq;

namespace MidgardPlus.Content
{
    /// <summary>"Radial menu allowed settings": our settings that players who are not admins may change on the server.</summary>
    internal static class SettingActions
    {
        internal static Synced<string> Allowed;

        /// <summary>Whether the operator lets anyone change this setting, named by its key (or "Section/Key").</summary>
        public static bool ServerAllows(string section, string key)
        {
            string list = Allowed != null ? Allowed.Value : "";
            if (string.IsNullOrWhiteSpace(list) || string.IsNullOrEmpty(key)) return false;
            return list.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Any(s => string.Equals(s, key, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(s, section + "/" + key, StringComparison.OrdinalIgnoreCase));
        }
    }
}
