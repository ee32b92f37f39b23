using HarmonyLib;
using MidgardPlus.Core;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// "The server has adjusted some of its settings to fit its own rules."
    ///
    /// Fires once per session, after the local player has spawned.
    /// </summary>
    [HarmonyPatch]
    internal static class ServerSettingsNotice
    {
        /// <summary>
        /// One flag per notice, so each message shows at most once until Reset clears them; the
        /// notices are independent of each other.
        /// </summary>
        static bool _told;
        static bool _toldOlder;
        static bool _toldOptions;
        static bool _toldNewer;

        /// <summary>
        /// Clears all four flags, so every notice can fire again on the next spawn.
        /// </summary>
        internal static void Reset() { _told = false; _toldOlder = false; _toldNewer = false; _toldOptions = false; }

        /// <summary>The server sends some things this build does not recognise.
        /// Once per session.</summary>
        internal static void TellNewer(Player player)
        {
            // Only the local player is told; the flag is set only after a non-zero count, so an
            // empty count leaves the notice free to fire on a later spawn.
            if (player == null || player != Player.m_localPlayer || _toldNewer) return;
            int n = ConfigSync.UnrecognisedCount;
            if (n <= 0) return;
            _toldNewer = true;
            player.Message(MessageHud.MessageType.TopLeft,
                Loc.Plural("rest_server_newer", n, ConfigSync.ServerVersion ?? "?", "1.54.2"));
        }

        /// <summary>One print, counted once, when the options follow the
        /// server.</summary>
        internal static void TellOptions(Player player)
        {
            if (player == null || player != Player.m_localPlayer || _toldOptions) return;
            if (!ConfigSync.OptionsFollowServer) return;
            int n = ConfigSync.OptionCount;
            if (n <= 0) return;
            _toldOptions = true;
            player.Message(MessageHud.MessageType.TopLeft,
                Loc.Plural("rest_server_options", n));
        }

        /// <summary>The server shared settings this client is not running.
        /// Once per session.</summary>
        internal static void TellOlder(Player player)
        {
            if (player == null || player != Player.m_localPlayer || _toldOlder) return;
            int n = ConfigSync.UnconfirmedCount;
            if (n <= 0) return;
            _toldOlder = true;
            player.Message(MessageHud.MessageType.TopLeft,
                Loc.Plural("rest_server_older", n));
        }

        /// <summary>
        /// Runs after OnSpawned so the local player exists to receive the messages; each later
        /// spawn re-checks, but the flags hold each notice to one print.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        static void AfterSpawn(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            TellOlder(__instance);
            TellNewer(__instance);
            // The options notice is limited to remote sessions; the other notices rely only on
            // their counts.
            if (ConfigSync.RemoteSession)
                TellOptions(__instance);
            // The general notice keeps its own flag, so it still fires even when one of the other
            // notices has already printed.
            if (_told) return;
            int n = ConfigSync.OverriddenCount;
            if (n <= 0) return;
            _told = true;
            __instance.Message(MessageHud.MessageType.TopLeft,
                Loc.Plural("rest_server_sets", n));
        }
    }
}
