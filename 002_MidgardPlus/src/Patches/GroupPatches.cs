/*
 * Takes chat lines that start with /guild or /party as a whole word, in any case, and passes the
 * words after the command to Guilds.Run or Parties.Run. It then empties the input box and skips
 * the game's own chat handling. Any other line, an empty box, or an exception while reading the
 * input field lets the game handle the line as ordinary chat.
 */
using HarmonyLib;
using MidgardPlus.Content;

namespace MidgardPlus.Patches {
    /// <summary>
    /// Takes /guild and /party off the chat and hands them to Groups.
    /// </summary>
    [HarmonyPatch]
    internal static class GroupPatches {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Chat), "InputText")]
        private static bool GroupCommandFromChat(Chat __instance) {
            try {
                // The private m_input field is read through Traverse, and its text property is
                // read the same way.
                var input = Traverse.Create(__instance).Field("m_input");
                string text = input.Property<string>("text")?.Value;
                if (string.IsNullOrEmpty(text)) return true;
                string line = text.Trim();

                string rest;
                if (Matches(line, "/guild", out rest)) Guilds.Run(Split(rest));
                else if (Matches(line, "/party", out rest)) Parties.Run(Split(rest));
                else return true;

                // The input is emptied before returning false, because false skips Chat.InputText
                // and the command would otherwise stay in the box.
                input.Property<string>("text").Value = "";
                return false;
            } catch (System.Exception ex) {
                // A failure is only logged, and returning true hands the line to the game as
                // normal chat.
                Plugin.Log.LogWarning("Groups: could not read a chat command, so it went to chat instead: " + ex.Message);
                return true;
            }
        }

        private static bool Matches(string line, string word, out string rest) {
            rest = "";
            if (!line.StartsWith(word, System.StringComparison.OrdinalIgnoreCase)) return false;
            // Only a space may follow the command, so "/guildx" is refused while "/GUILD invite"
            // matches, since the prefix test ignores case.
            if (line.Length > word.Length && line[word.Length] != ' ') return false;
            rest = line.Substring(word.Length).Trim();
            return true;
        }

        private static string[] Split(string rest) {
            // An empty rest gives no arguments. Otherwise runs of spaces collapse, so "invite  a"
            // becomes two words.
            if (rest.Length == 0) return new string[0];
            return rest.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
