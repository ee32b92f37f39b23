/*
 * Binds the admin panel's keys and the admin, leaderboard, supporter and radial-menu settings in
 * one method. Each bound value is stored on a static field of the class that reads it.
 */
using BepInEx.Configuration;
using MidgardPlus.Content;
using UnityEngine;

namespace MidgardPlus
{
    public partial class Plugin
    {
        /// <summary>
        /// Binds the settings the admin panel and its tools read: the keys that open
        /// the panel, the console switches, the map teleport, the leaderboard, the credits and the
        /// settings the radial menu lets players change.
        /// </summary>
        private void BindAdmin()
        {
            // Config.Bind ties the value to its section and key in the BepInEx config file, so
            // renaming either one starts a new entry at the default. F6 is the default here, while
            // KeyCode.None, as for the search key, leaves a key unset.
            AdminPanel.PanelKey = Config.Bind(SecQoL, "Admin panel key", new KeyboardShortcut(KeyCode.F6), "Admin panel key. Opens and closes the MidgardPlus panel: the guide, the server's board, the settings of every mod, and the admin tools. Empty turns the key off.");
            AdminPanel.SearchKey = Config.Bind(SecQoL, "Command search key", new KeyboardShortcut(KeyCode.None), "Command search key. Opens the panel on its commands. Empty turns the key off.");
            // Entries made through Bind are the ones whose text calls them server settings. Those
            // made through Config.Bind, such as the join commands and the keys, are each player's
            // own.
            AdminTools.RemoteDevcommands = Bind(SecQoL, "Admin devcommands", true, "An admin playing on a server they do not host counts as having cheats on, so the panel's commands and the console's cheat commands work for them. This is a server setting.");
            AdminTools.ConsoleCommands = Bind(SecQoL, "Admin console commands", true, "The console takes midgardplus followed by one of the admin panel's verbs. This is a server setting.");
            // Commands here are split with commas, while Admin commands on join below splits them
            // with semicolons.
            AdminTools.TurnedOff = Bind(SecQoL, "Admin commands turned off", "", "Console commands, split with commas, that nobody may run on this server, such as killenemies, genloc. This is a server setting.");
            AdminTools.OnJoin = Config.Bind(SecQoL, "Admin commands on join", "", "Commands, split with semicolons, run for you each time you join a world where you are an admin, such as god; fly.");
            AdminTools.CursorCoordinates = Config.Bind(SecQoL, "Map cursor coordinates", false, "Shows the world position under the cursor on the large map.");
            // LeftAlt is also the default of the off-hand key and of the hoe size key.
            AdminTools.TeleportKey = Config.Bind(SecQoL, "Map teleport key", new KeyboardShortcut(KeyCode.LeftAlt), "Map teleport key. Held while clicking the large map, it takes an admin to the spot clicked. Empty turns the key off.");
            Leaderboard.Enabled = Bind(SecWorld, "Server leaderboard", true, "The server keeps a board of its players: kills, bosses, deaths, player kills, time played and days alive, shown in the panel. This is a server setting.");
            Leaderboard.Key = Config.Bind(SecWorld, "Leaderboard key", new KeyboardShortcut(KeyCode.None), "Leaderboard key. Opens the panel on the server's board. Empty turns the key off.");
            // This entry is bound under a literal section name instead of one of the Sec
            // constants.
            Supporters.Names = Bind("0 - Features", "Supporter names", true, "Shows the names of the mod's supporters in the panel's Supporters tab. This is a server setting.");
            SettingActions.Allowed = Bind(SecQoL, "Radial menu allowed settings", "", "MidgardPlus settings, by name and split with commas, that players who are not admins may change on the server from the radial menu and the panel. This is a server setting.");
        }
    }
}
