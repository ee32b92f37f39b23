using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// "Skip the Valkyrie ride": a new character stands at its spawn point at once, with no ride and no opening text.
    /// "Tutorials you turned off count as read": while the game's settings turn Hugin's tutorials off, each one the
    /// player runs into is marked read, the mod's own ("mp_" names, which BossHugin brings) excepted.
    /// "Arrival message": the shout on joining as in the game, said aloud for those nearby with no map mark, to the
    /// party and guild only, or nothing. "Player versus player": the players' own choice, or on or off for everyone,
    /// the switch then held where the server sets it.
    /// </summary>
    internal static partial class MultiplayerTweaks
    {
        [HarmonyPrefix, HarmonyPatch(typeof(Valkyrie), "Awake")]
        private static bool NoRide(Valkyrie __instance)
        {
            if (SkipValkyrie == null || !SkipValkyrie.Value) return true;
            __instance.enabled = false;
            Object.Destroy(__instance.gameObject);
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.ShowTutorial))]
        private static void CountAsRead(Player __instance, string name)
        {
            if (TutorialsRead != null && TutorialsRead.Value && PlayerPrefs.GetInt("TutorialsEnabled", 1) == 0 && name != null && !name.StartsWith("mp_"))
                __instance.SetSeenTutorial(name);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Chat), nameof(Chat.SendText))]
        private static bool Arrive(ref Talker.Type type, string text)
        {
            string rule = Arrival != null ? Arrival.Value : "As in the game";
            Player me = Player.m_localPlayer;
            if (rule == "As in the game" || type != Talker.Type.Shout || text != Localization.instance.Localize("$text_player_arrived")) return true;
            if (rule == "No shout")
            {
                type = Talker.Type.Normal;
                return true;
            }
            if (rule == "Group only" && me != null && ZRoutedRpc.instance != null && ZDOMan.instance != null) ToGroup(me, me.GetHeadPoint(), Talker.Type.Shout, text);
            return false;
        }

        /// <summary>Whether the server sets everyone's switch, and to what.</summary>
        private static bool PvpSet(out bool on)
        {
            string rule = Pvp != null ? Pvp.Value : "Players choose";
            on = rule == "Always on";
            return rule == "Always on" || rule == "Always off";
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.SetPVP))]
        private static void PvpHeld(ref bool enabled)
        {
            if (PvpSet(out bool on)) enabled = on;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static void PvpFollows(Player __instance)
        {
            if (__instance == Player.m_localPlayer && PvpSet(out bool on) && __instance.IsPVPEnabled() != on) __instance.SetPVP(on);
        }
    }
}
