using System;
using System.Linq;

namespace MidgardPlus.Content
{
    // One manual list, `MidgardPlus_AdminPanelSteamIds`, that decides who
    // may use the admin panel, both for the local player and for peers the
    // host answers.
    //
    // Empty means open to everyone.
    static internal class AdminLock
    {
        // "Steam_" is the prefix Valheim puts on an id for Steam accounts.
        // In a config list you'd naturally write ONLY the number, so we
        // accept both spellings of the same id rather than silently
        // locking the host out of their own menu over a prefix.
        private const string SteamPrefix = "Steam_";

        // Shown by the client where the tabs would be.
        internal static string Locked
        {
            get { return Loc.T("tabs_locked"); }
        }

        internal static System.Collections.Generic.List<string> Ids
        {
            get
            {
                // A missing config entry or a null value both read as an empty list, which opens
                // the panel to everyone.
                string raw = Plugin.AdminPanelSteamIds != null ? Plugin.AdminPanelSteamIds.Value : "";
                if (raw == null)
                {
                    raw = "";
                }
                // Commas, semicolons, spaces and line breaks all separate entries, so "1, 2;3"
                // yields three ids and blanks are dropped.
                return raw.Split(new[] { ',', ';', ' ', '\n', '\r' })
                          .Select(s => s.Trim())
                          .Where(s => s.Length > 0)
                          .ToList();
            }
        }

        /// <summary>
        /// The list is reparsed on every read, so edits to the config value take effect without a
        /// reload.
        /// </summary>
        internal static bool IsSet
        {
            get { return Ids.Count > 0; }
        }

        internal static bool LocalAllowed()
        {
            var ids = Ids;
            if (ids.Count == 0)
            {
                return true;
            }
            string me = LocalFullId();
            return me != null && Contains(ids, me);
        }

        // The check the host makes before answering, by the name the client
        // announced. Fail closed: with an id list set, a missing name is
        // never allowed.
        internal static bool PeerAllowed(string hostName)
        {
            var ids = Ids;
            if (ids.Count == 0)
            {
                return true;
            }
            if (string.IsNullOrEmpty(hostName))
            {
                return false;
            }
            // The announced name is normalised first so a bare Steam number and its prefixed
            // spelling compare alike.
            return Contains(ids, FullId(hostName));
        }

        // A platform id in its ordinary spelling, whatever short form was
        // written to get here. Proper platform names pass through untouched.
        //
        // Only a name that is wholly digits is taken as a Steam account
        // number and gets the prefix.
        internal static string FullId(string hostName)
        {
            if (string.IsNullOrEmpty(hostName))
            {
                return null;
            }
            // Any parse exception counts as "not an id", so a failed parse never denies access by
            // itself.
            try
            {
                Splatform.PlatformUserID parsed;
                if (Splatform.PlatformUserID.TryParse(hostName, out parsed) && parsed.IsValid)
                {
                    return parsed.ToString();
                }
            }
            catch (Exception)
            {
                // Just a name, not an id — fall through to the prefix rule.
            }

            // For example "76561198" becomes "Steam_76561198", while "Bob" or "Xbox_5" stay as
            // written.
            return AllDigits(hostName) ? SteamPrefix + hostName : hostName;
        }

        private static bool AllDigits(string text)
        {
            // An empty string is not all digits, although All would return true for it.
            return text.Length > 0 && text.All(char.IsDigit);
        }

        // The local id without the "Steam_" prefix, for the panel to show so
        // a player can copy it into the list. Empty if the id is not
        // available.
        internal static string LocalIdText()
        {
            string id = LocalFullId();
            if (string.IsNullOrEmpty(id))
            {
                return "";
            }
            // The prefix is matched case-insensitively, so "steam_42" also shows as "42".
            return id.StartsWith(SteamPrefix, StringComparison.OrdinalIgnoreCase)
                ? id.Substring(SteamPrefix.Length)
                : id;
        }

        // The local player's id in the same form peers announce theirs in.
        // Null when it is not valid or cannot be read.
        internal static string LocalFullId()
        {
            try
            {
                Splatform.PlatformUserID id = UserInfo.GetLocalUser().UserId;
                return id.IsValid ? id.ToString() : null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not read your own player ID: " + e.Message);
                return null;
            }
        }

        // Ids match case-insensitively in full; a list entry written without
        // the prefix matches only a Steam id, so "12345678" must not unlock
        // "Xbox_12345678".
        private static bool Contains(System.Collections.Generic.List<string> ids, string full)
        {
            // Only a Steam id gets a bare form, so a bare entry can never match another platform's
            // id.
            bool hasPrefix = full.StartsWith(SteamPrefix, StringComparison.OrdinalIgnoreCase);
            string bare = hasPrefix ? full.Substring(SteamPrefix.Length) : null;
            foreach (string id in ids)
            {
                if (string.Equals(id, full, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                // The bare comparison is ordinal, and because entries are trimmed, stray spaces
                // never block a match.
                if (hasPrefix && string.Equals(id, bare, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
