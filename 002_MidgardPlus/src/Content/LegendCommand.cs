using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The admin's "midgardplus legend ..." verbs: give a legendary (or all of them), fill the held
    /// one's bar, grow or wake it, and say where one drops. Each returns the line to show.
    /// </summary>
    [HarmonyPatch]
    internal static class LegendCommand
    {
        internal const string Verb = "legend";
        /// <summary>A client admin's "legend NAME" for a player elsewhere, asked of the server.</summary>
        internal const string SendCall = "MP_LegendSend";

        /// <summary>Runs one "midgardplus legend ..." line.</summary>
        internal static string Run(string line)
        {
            List<string> words = (line ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // "midgardplus legend" itself.
            if (words.Count > 0 && words[0].Equals("midgardplus", StringComparison.OrdinalIgnoreCase))
            {
                words.RemoveAt(0);
            }
            if (words.Count > 0 && words[0].Equals(Verb, StringComparison.OrdinalIgnoreCase))
            {
                words.RemoveAt(0);
            }
            string what = words.Count > 0 ? words[0].ToLowerInvariant() : "";
            string rest = string.Join(" ", words.Skip(1));
            Player me = Player.m_localPlayer;
            switch (what)
            {
                case "fill":
                    return LegendCharge.FillHeld();
                case "grow":
                    return Grow(me, rest);
                case "wake":
                case "awaken":
                    return LegendWaking.Command(me, me != null ? me.GetCurrentWeapon() : null);
                case "where":
                    return LegendFinds.Where(rest);
                case "all":
                    return Give(me, SupporterLegendaries.All);
                default:
                    return GiveNamed(me, string.Join(" ", words));
            }
        }

        /// <summary>"grow 50": the held legendary's growth set to that share (0 to 100).</summary>
        private static string Grow(Player me, string share)
        {
            ItemDrop.ItemData held = me != null ? me.GetCurrentWeapon() : null;
            if (held == null || SupporterLegendaries.Of(held) == null)
            {
                return Loc.T("legend_command_grow_none");
            }
            if (!float.TryParse(share, NumberStyles.Float, CultureInfo.InvariantCulture, out float percent))
            {
                return Loc.T("legend_command_grow_usage");
            }
            return LegendGrowth.Set(held, Mathf.Clamp(percent, 0f, 100f) / 100f);
        }

        /// <summary>
        /// "legend NAME": the legendary of that name; a name of a player here (or none) gives them
        /// one they do not own yet, a player elsewhere gets one through the server.
        /// </summary>
        private static string GiveNamed(Player me, string name)
        {
            List<Legend> found = SupporterLegendaries.Find(name);
            if (name.Length > 0 && found.Count > 0 && found.Count < SupporterLegendaries.All.Count)
            {
                return Give(me, found.Take(1).ToList());
            }
            if (name.Length > 0 && (me == null || !string.Equals(me.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase)))
            {
                return Elsewhere(name) ?? Loc.T("legend_where_missing", name);
            }
            Legend unowned = SupporterLegendaries.All.FirstOrDefault(l => !Owns(me, l));
            return unowned == null ? Loc.T("legend_give_none") : Give(me, new List<Legend> { unowned });
        }

        /// <summary>
        /// A player on another machine is given through the server, as loot is (a give is believed
        /// only from the server): the server sends it, a client asks the server. Null when no such
        /// player is known.
        /// </summary>
        private static string Elsewhere(string name)
        {
            ZNet net = ZNet.instance;
            if (net == null || ZRoutedRpc.instance == null)
            {
                return null;
            }
            if (net.IsServer())
            {
                return SendTo(Peer(name));
            }
            ZNetPeer server = net.GetServerPeer();
            if (server == null)
            {
                return null;
            }
            ZPackage package = new ZPackage();
            package.Write(name);
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, SendCall, package);
            return Loc.T("legend_send_asked", name);
        }

        /// <summary>
        /// The server sends the player a legendary over the loot's give call; it falls at their feet.
        /// The server cannot see their bag, so it is the first legendary.
        /// </summary>
        private static string SendTo(ZNetPeer peer)
        {
            Legend legend = SupporterLegendaries.All.FirstOrDefault(l => l.Made != null);
            if (peer == null || legend == null)
            {
                return peer == null ? null : Loc.T("legend_give_none");
            }
            ZDO body = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            ZPackage give = new ZPackage();
            give.Write(legend.Prefab);
            give.Write(legend.Id);
            give.Write(false);
            give.Write(body != null ? body.GetPosition() : peer.m_refPos);
            give.Write(ZDOID.None);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, LegendFinds.GiveCall, give);
            return Loc.T("legend_sent", SupporterLegendaries.NameOf(legend), peer.m_playerName);
        }

        private static ZNetPeer Peer(string name)
        {
            return ZNet.instance.GetPeers().FirstOrDefault(p => string.Equals(p.m_playerName, name, StringComparison.OrdinalIgnoreCase));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void RegisterRpc()
        {
            ZRoutedRpc.instance?.Register<ZPackage>(SendCall, Asked);
        }

        /// <summary>On the server: a client admin's give for a player here.</summary>
        private static void Asked(long sender, ZPackage package)
        {
            ZNetPeer peer = ZNet.instance != null && ZNet.instance.IsServer() ? ZNet.instance.GetPeer(sender) : null;
            if (peer == null || package == null)
            {
                return;
            }
            string name = package.ReadString();
            if (!AdminPanel.IsAdmin(sender) || !AdminLock.PeerAllowed(peer.m_socket.GetHostName()))
            {
                Plugin.Log.LogWarning("Peer " + sender + " (" + peer.m_playerName + ") asked to give " + name + " a legendary without being an admin.");
                return;
            }
            Player me = Player.m_localPlayer;
            string said = me != null && string.Equals(me.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase)
                ? GiveNamed(me, "")
                : SendTo(Peer(name));
            Plugin.Log.LogInfo("Supporter legendaries: " + peer.m_playerName + " gave: " + (said ?? Loc.T("legend_where_missing", name)));
        }

        private static bool Owns(Player me, Legend legend)
        {
            return me != null && me.GetInventory().GetAllItems().Any(i => SupporterLegendaries.Of(i) == legend);
        }

        private static string Give(Player me, List<Legend> legends)
        {
            if (me == null)
            {
                return Loc.T("legend_fill_none");
            }
            List<string> given = new List<string>();
            foreach (Legend legend in legends)
            {
                if (legend.Made != null && me.GetInventory().AddItem(legend.Prefab, 1, 1, 0, 0L, "", false, false) != null)
                {
                    given.Add(SupporterLegendaries.NameOf(legend));
                }
            }
            return given.Count == 0 ? Loc.T("legend_give_none") : Loc.T("legend_given", string.Join(", ", given));
        }
    }
}
