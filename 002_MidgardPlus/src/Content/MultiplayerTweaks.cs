using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// "Trader and start stone pins": Haldor's, Hildir's, the Bog Witch's and the start stone's map icons show as in the
    /// game, only once the player has walked within 50 metres of the place (each character remembers), or never.
    /// "Map pings": everyone sees them as in the game, only the pinger's party and guild members, or nobody.
    /// </summary>
    [HarmonyPatch]
    internal static partial class MultiplayerTweaks
    {
        public static Synced<string> Arrival;
        public static Synced<string> Pings;
        public static Synced<string> PlacePins;
        public static Synced<string> Pvp;
        public static PlayerOption<bool> SkipValkyrie;
        public static PlayerOption<bool> TutorialsRead;

        private static readonly string[] Places = { "Vendor_BlackForest", "Hildir_camp", "BogWitch_Camp", "StartTemple" };
        private const string SeenKey = "MP_PlacesSeen";
        private const float SeenReach = 50f;
        private static readonly int PlayerPrefab = "Player".GetStableHashCode();

        /// <summary>The map's trader and start stone icons, held back as the setting says; walking near one marks it seen.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.GetLocationIcons))]
        private static void PlaceIcons(Dictionary<Vector3, string> icons)
        {
            string rule = PlacePins != null ? PlacePins.Value : "As in the game";
            Player me = Player.m_localPlayer;
            if (rule == "As in the game" || Minimap.instance == null || me == null) return;
            me.m_customData.TryGetValue(SeenKey, out string seen);
            List<string> known = (seen ?? "").Split(';').Where(s => s.Length > 0).ToList();
            foreach (KeyValuePair<Vector3, string> icon in icons.Where(i => Places.Contains(i.Value)).ToList())
            {
                string place = icon.Value + "@" + Mathf.RoundToInt(icon.Key.x) + "," + Mathf.RoundToInt(icon.Key.z);
                if (!known.Contains(place) && Utils.DistanceXZ(me.transform.position, icon.Key) <= SeenReach)
                {
                    known.Add(place);
                    me.m_customData[SeenKey] = string.Join(";", known);
                }
                if (rule == "Hidden" || !known.Contains(place)) icons.Remove(icon.Key);
            }
        }

        /// <summary>A ping from the map: to everyone as in the game, to the pinger and their party and guild, or to nobody.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Chat), nameof(Chat.SendPing))]
        private static bool Ping(Vector3 position)
        {
            string rule = Pings != null ? Pings.Value : "As in the game";
            Player me = Player.m_localPlayer;
            if (rule == "As in the game" || me == null || ZRoutedRpc.instance == null || ZDOMan.instance == null) return true;
            if (rule == "Off") return false;
            ToGroup(me, position, Talker.Type.Ping, "");
            return false;
        }

        /// <summary>A chat message of the player's to themselves and their party and guild members only.</summary>
        private static void ToGroup(Player me, Vector3 position, Talker.Type type, string text)
        {
            long mine = me.GetPlayerID();
            ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.GetUID(), "ChatMessage", position, (int)type, me.GetPlayerName(), text);
            foreach (ZDO body in ZDOMan.instance.AllZDOs())
            {
                long other = body.GetPrefab() == PlayerPrefab ? body.GetLong(ZDOVars.s_playerID, 0L) : 0L;
                if (other == 0L || other == mine || !Parties.Together(mine, other) && !Guilds.InGuild(other, Guilds.MyGuildId)) continue;
                ZRoutedRpc.instance.InvokeRoutedRPC(body.GetOwner(), "ChatMessage", position, (int)type, me.GetPlayerName(), text);
            }
        }
    }
}
