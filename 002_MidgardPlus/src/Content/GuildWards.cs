/*
 * Adds a guild binding to player wards, kept in the ward's ZDO and read by a postfix on
 * PrivateArea.IsPermitted, so members of the bound guild are admitted on top of the game's own
 * list. The creator's alternate action cycles the ward through group, creator-only and guild
 * access, and the choice is sent to the ward's owner, which checks that the sender is the creator
 * before writing it. An officer's use action goes to the server as a routed call. The server
 * checks the stored guild and the sender's rank, flips the enabled flag and addresses the new
 * value to the ward, whose owner writes it and plays the matching effect. Per-ward calls are
 * registered as each ward wakes, and the server call when the game starts.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Lets a ward's creator bind it to their guild, so every guild member is permitted by it, and lets
    /// the guild's officers switch a bound ward on and off.
    ///
    /// The creator cycles the ward's access with the alternate action: their group, only themselves, or
    /// their guild. An officer's switch goes to the server, which checks the rank and tells the ward's
    /// owner to apply it.
    /// </summary>
    [HarmonyPatch]
    internal static class GuildWards
    {
        /// <summary>
        /// The three call names are registered and invoked on both sides, so they must stay the
        /// same on every client and on the server.
        /// </summary>
        internal const string BindRpc = "MidgardPlus_WardGuildBind";
        internal const string SwitchRpc = "MidgardPlus_WardGuildSwitch";
        internal const string ApplyRpc = "MidgardPlus_WardGuildApply";

        /// <summary>The longest guild name a ward stores.</summary>
        private const int MaxGuildName = 24;

        internal static Synced<bool> Enabled;

        /// <summary>
        /// Binding needs both this feature's synced switch and the guild system to be on. When
        /// either is off, BoundGuild reports 0, so no guild member is let in and the hover and
        /// interact hooks step aside.
        /// </summary>
        internal static bool On => Enabled != null && Enabled.Value && Guilds.On;

        // ---- Reading a ward

        /// <summary>The ward's view and piece, and whether it is a valid player ward.</summary>
        private static bool Parts(PrivateArea area, out ZNetView view, out Piece piece)
        {
            // The field accessors can be null, and the code treats that as "not a usable ward"
            // rather than throwing.
            view = area != null && AreaView != null ? AreaView(area) : null;
            piece = area != null && AreaPiece != null ? AreaPiece(area) : null;
            // Only player-faction wards with a live, valid network view and a piece take part.
            return area != null && area.m_ownerFaction == Character.Faction.Players && view != null
                   && view.IsValid() && piece != null;
        }

        /// <summary>The guild this ward is bound to, or 0.</summary>
        internal static long BoundGuild(PrivateArea area)
        {
            if (!On || !Parts(area, out ZNetView view, out Piece piece))
            {
                return 0L;
            }
            // 0 is both the default and the "unbound" marker, so a ward that was never bound reads
            // as unbound.
            return view.GetZDO().GetLong(GuildKey, 0L);
        }

        /// <summary>Does this ward let the player in as a member of its guild?</summary>
        internal static bool LetsIn(PrivateArea area, long playerId)
        {
            long guild = BoundGuild(area);
            // An unbound ward (0) lets no one in by guild, whatever the guild lookup would say.
            return guild != 0L && Guilds.InGuild(playerId, guild);
        }

        /// <summary>
        /// Derives the current access from stored data. A stored guild wins. Otherwise the ward
        /// counts as creator-only when group access is excluded or the group toggle is hidden, and
        /// as group access in the remaining case.
        /// </summary>
        private static Access Current(ZDO zdo)
        {
            if (zdo.GetLong(GuildKey, 0L) != 0L)
            {
                return Access.Guild;
            }
            if (zdo.GetBool(Parties.ExcludedKey, false) || !Parties.WardToggleShown)
            {
                return Access.Mine;
            }
            return Access.Group;
        }

        /// <summary>The next access setting, skipping those the creator cannot choose.</summary>
        private static Access Next(Access now)
        {
            // Creator-only is never skipped, so the loop always finds it within three steps.
            bool groupShown = Parties.WardToggleShown;
            bool hasGuild = Guilds.MyGuildId != 0L;
            for (int step = 1; step <= 3; step++)
            {
                // Wraps through Group(0), Mine(1), Guild(2). For example, from Mine with a guild
                // it goes to Guild. Without a guild it goes on to Group, or back to Mine if the
                // group toggle is hidden.
                Access next = (Access)(((int)now + step) % 3);
                if (next == Access.Group && !groupShown)
                {
                    continue;
                }
                if (next == Access.Guild && !hasGuild)
                {
                    continue;
                }
                return next;
            }
            return now;
        }

        private static string Line(Access access, ZDO zdo)
        {
            switch (access)
            {
                case Access.Group:
                    return Loc.T("wards_access_group");
                case Access.Guild:
                    return Loc.T("wards_access_guild", zdo.GetString(GuildNameKey, ""));
                default:
                    return Loc.T("wards_access_mine");
            }
        }

        /// <summary>
        /// Falls back to "E" when localization is missing or throws, so the hover line always names
        /// some key.
        /// </summary>
        private static string UseKey()
        {
            try
            {
                if (Localization.instance != null)
                {
                    return Localization.instance.Localize("$KEY_Use");
                }
            }
            catch (Exception)
            {
            }
            return "E";
        }

        // ---- Hover text and interaction

        /// <summary>Adds the guild lines to a ward's hover text; false if there is nothing to add.</summary>
        internal static bool Hover(PrivateArea area, ref string text)
        {
            // The hover text must already hold the game's text, because lines are appended to it
            // and it is filtered.
            if (!On || string.IsNullOrEmpty(text) || Player.m_localPlayer == null
                || !Parts(area, out ZNetView view, out Piece piece))
            {
                return false;
            }
            ZDO zdo = view.GetZDO();
            long guild = zdo.GetLong(GuildKey, 0L);
            if (piece.IsCreator())
            {
                // A creator who has no guild and whose ward is unbound gets no line, since cycling
                // would offer nothing beyond the group options.
                if (guild == 0L && Guilds.MyGuildId == 0L)
                {
                    return false;
                }
                Access access = Current(zdo);
                // The creator's line names the alternate-action key from Parties, which matches
                // the alt branch in Interact.
                text = text + "\n[<color=yellow><b>" + Parties.KeyText() + "</b></color>] " + Line(access, zdo);
                return true;
            }
            if (guild == 0L)
            {
                return false;
            }
            text = text + "\n" + Loc.T("wards_guild_owns", zdo.GetString(GuildNameKey, ""));
            // Rank 1 or above in the ward's own guild marks an officer. Interact uses the same
            // test before sending a switch.
            if (guild == Guilds.MyGuildId && Guilds.MyRank >= 1)
            {
                // For officers the use key switches the ward instead of adding or removing them,
                // so the game's add/remove prompt is dropped to avoid two meanings for one key.
                text = DropListLine(text);
                bool enabled = zdo.GetBool(ZDOVars.s_enabled, false);
                text = text + "\n[<color=yellow><b>" + UseKey() + "</b></color>] "
                       + Loc.T(enabled ? "wards_guild_switch_off" : "wards_guild_switch_on");
            }
            return true;
        }

        /// <summary>Drops the ward's own add/remove line, since the use key switches it instead.</summary>
        private static string DropListLine(string text)
        {
            if (Localization.instance == null)
            {
                return text;
            }
            string add = Localization.instance.Localize("$piece_guardstone_add");
            string remove = Localization.instance.Localize("$piece_guardstone_remove");
            string[] lines = text.Split('\n');
            List<string> kept = new List<string>(lines.Length);
            foreach (string line in lines)
            {
                // The length check matters: an empty localized string would match every line and
                // drop all of them.
                if (add.Length > 0 && line.EndsWith(add, StringComparison.Ordinal))
                {
                    continue;
                }
                if (remove.Length > 0 && line.EndsWith(remove, StringComparison.Ordinal))
                {
                    continue;
                }
                kept.Add(line);
            }
            return string.Join("\n", kept.ToArray());
        }

        /// <summary>Handles the creator cycling access and an officer switching the ward; true if handled.</summary>
        internal static bool Interact(PrivateArea area, Humanoid human, bool hold, bool alt)
        {
            // Held presses are ignored, so one press makes one change.
            if (hold || !On)
            {
                return false;
            }
            Player player = human as Player;
            if (player == null || player != Player.m_localPlayer || !Parts(area, out ZNetView view, out Piece piece))
            {
                return false;
            }
            ZDO zdo = view.GetZDO();
            long guild = zdo.GetLong(GuildKey, 0L);
            if (piece.IsCreator())
            {
                // A creator's plain use press, and a creator with neither a guild nor a bound
                // ward, fall through to the game's own handling.
                if (!alt || (guild == 0L && Guilds.MyGuildId == 0L))
                {
                    return false;
                }
                Access next = Next(Current(zdo));
                // Only guild access carries a guild id and name. Both other settings send 0 and an
                // empty name, and this unbinds the ward.
                long newGuild = next == Access.Guild ? Guilds.MyGuildId : 0L;
                string name = next == Access.Guild ? Clip(Guilds.MyGuild) : "";
                // Creator-only and guild access both exclude the group, and only group access
                // clears the flag.
                bool excluded = next != Access.Group;
                // The ZDO is not written here. The ward's owner writes it in OnBind after checking
                // that the sender is the creator.
                view.InvokeRPC(BindRpc, newGuild, name, excluded);
                string message = next == Access.Guild
                    ? Loc.T("wards_now_guild", name)
                    : next == Access.Group
                        ? Loc.T("groups_ward_on_now")
                        : Loc.T("groups_ward_off_now");
                ((Character)player).Message(MessageHud.MessageType.Center, message);
                return true;
            }
            // An officer must use the plain action, be in the ward's bound guild and hold rank 1
            // or more. The server checks the rank again.
            if (alt || guild == 0L || guild != Guilds.MyGuildId || Guilds.MyRank < 1)
            {
                return false;
            }
            SendSwitch(zdo.m_uid);
            return true;
        }

        /// <summary>
        /// Keeps at most 24 characters. A 30-character name keeps its first 24, and null becomes
        /// empty.
        /// </summary>
        private static string Clip(string text)
        {
            text = text ?? "";
            return text.Length <= MaxGuildName ? text : text.Substring(0, MaxGuildName);
        }

        // ---- Officers switching a ward, checked by the server

        private static void SendSwitch(ZDOID id)
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                return;
            }
            // On a host the request is handled directly with the host's own id, with no round
            // trip.
            if (ZNet.instance.IsServer())
            {
                OnSwitch(ZNet.GetUID(), id);
                return;
            }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server != null)
            {
                // Without a server peer the request is dropped silently.
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, SwitchRpc, id);
            }
        }

        /// <summary>
        /// Called after Game.Start. A failure to register is logged at debug level and officers'
        /// switches then do nothing.
        /// </summary>
        internal static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            try
            {
                ZRoutedRpc.instance.Register<ZDOID>(SwitchRpc, OnSwitch);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Guild wards could not listen for officers switching wards: " + ex.Message);
            }
        }

        /// <summary>
        /// The switch is decided here, on the server only, from the ward's stored guild and the
        /// sender's server-side rank, so a client cannot bypass the rank check.
        /// </summary>
        private static void OnSwitch(long sender, ZDOID id)
        {
            try
            {
                if (!On || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || id.IsNone())
                {
                    return;
                }
                // Allows one request per sender per second. The time is stamped before
                // identification, so rejected requests also start the wait.
                if (LastSwitch.TryGetValue(sender, out float last) && Time.time - last < 1f)
                {
                    return;
                }
                LastSwitch[sender] = Time.time;
                // The sender's peer id is mapped to a player id, and an unknown sender is ignored.
                if (!Parties.Identify(sender, out long playerId, out _, out _))
                {
                    return;
                }
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null)
                {
                    return;
                }
                long guild = zdo.GetLong(GuildKey, 0L);
                // Unbound wards and ranks below 1 are refused without any reply.
                if (guild == 0L || Guilds.ServerRank(playerId, guild) < 1)
                {
                    return;
                }
                // The server toggles from the flag it holds, so the client never sends the value
                // it wants.
                bool enabled = !zdo.GetBool(ZDOVars.s_enabled, false);
                // Peer 0 addresses every peer for this ward's object. OnApply then lets only the
                // ward's owner act, and only when the server sent the call.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, id, ApplyRpc, enabled);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Guild wards could not switch a ward for an officer: " + ex.Message);
            }
        }

        // ---- Per-ward calls

        private static void Register(PrivateArea area)
        {
            // Registration happens once per ward instance on Awake, and only for player wards that
            // already have a ZDO.
            ZNetView view = AreaView != null ? AreaView(area) : null;
            if (view == null || view.GetZDO() == null || area.m_ownerFaction != Character.Faction.Players)
            {
                return;
            }
            // The handler captures this ward instance. Exceptions are logged so that a bad call
            // cannot break the network loop.
            view.Register<long, string, bool>(BindRpc, (sender, guild, name, excluded) =>
            {
                try
                {
                    OnBind(area, sender, guild, name, excluded);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogDebug("Guild wards could not handle a ward access change: " + ex.Message);
                }
            });
            view.Register<bool>(ApplyRpc, (sender, enabled) =>
            {
                try
                {
                    OnApply(area, sender, enabled);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogDebug("Guild wards could not switch a ward: " + ex.Message);
                }
            });
        }

        /// <summary>The ward's owner stores the access its creator chose.</summary>
        private static void OnBind(PrivateArea area, long sender, long guild, string name, bool excluded)
        {
            // Only the owner writes, so the ZDO has a single writer.
            if (!Parts(area, out ZNetView view, out Piece piece) || !view.IsOwner())
            {
                return;
            }
            // The sender's peer must map to the ward's creator, so other players cannot rebind a
            // ward by calling the RPC.
            long playerId = Parties.WhoSent(sender);
            if (playerId == 0L || playerId != piece.GetCreator())
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            zdo.Set(GuildKey, guild);
            zdo.Set(GuildNameKey, guild != 0L ? Clip(name) : "");
            zdo.Set(Parties.ExcludedKey, excluded);
        }

        /// <summary>The ward's owner applies a switch the server has approved.</summary>
        private static void OnApply(PrivateArea area, long sender, bool enabled)
        {
            // Accepts only server-sent switches, which have already passed the rank check in
            // OnSwitch.
            if (!ConfigSync.FromServer(sender) || !Parts(area, out ZNetView view, out Piece piece) || !view.IsOwner())
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            // An unchanged value returns early, so a repeated switch neither rewrites the ZDO nor
            // replays the effect.
            if (zdo.GetBool(ZDOVars.s_enabled, false) == enabled)
            {
                return;
            }
            zdo.Set(ZDOVars.s_enabled, enabled);
            Transform spot = area.transform;
            if (enabled)
            {
                area.m_activateEffect?.Create(spot.position, spot.rotation, null, 1f);
                return;
            }
            area.m_deactivateEffect?.Create(spot.position, spot.rotation, null, 1f);
        }

        // ---- Hooks

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void ListenForOfficers()
        {
            // Registering after Game.Start means the routed RPC instance exists on both host and
            // client.
            RegisterRpcs();
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static void ForgetSwitches()
        {
            // Clears the per-sender rate limits on shutdown, so stale peer ids do not carry over
            // into the next session.
            LastSwitch.Clear();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PrivateArea), "Awake")]
        private static void ListenOnWard(PrivateArea __instance)
        {
            // Runs after the game's Awake, so the network view the game set up is available.
            Register(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PrivateArea), nameof(PrivateArea.IsPermitted))]
        private static void GuildMayUse(PrivateArea __instance, long playerID, ref bool __result)
        {
            // Only widens permission. A guild binding never takes away access the game already
            // granted.
            if (!__result && LetsIn(__instance, playerID))
            {
                __result = true;
            }
        }

        /// <summary>
        /// Stored in ZDOs under the hash of these strings, so changing a string orphans the values
        /// already saved on existing wards.
        /// </summary>
        internal static readonly int GuildKey = "MP_WardGuild".GetStableHashCode();
        private static readonly int GuildNameKey = "MP_WardGuildName".GetStableHashCode();

        /// <summary>
        /// Private game fields are read through accessors that may be null. Parts and Register
        /// check them before use.
        /// </summary>
        private static readonly AccessTools.FieldRef<PrivateArea, ZNetView> AreaView =
            SafeAccess.FieldRef<PrivateArea, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<PrivateArea, Piece> AreaPiece =
            SafeAccess.FieldRef<PrivateArea, Piece>("m_piece");

        /// <summary>When each sender last asked for a switch, so one cannot flood the server.</summary>
        private static readonly Dictionary<long, float> LastSwitch = new Dictionary<long, float>();

        /// <summary>
        /// The numeric values drive the modulo-3 cycle in Next, so their order sets the order the
        /// creator sees.
        /// </summary>
        private enum Access
        {
            Group = 0,
            Mine = 1,
            Guild = 2
        }
    }
}
