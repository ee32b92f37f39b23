/*
 * Handles several admin-panel hooks: navigation enums for AdminPanel, a postfix on Player.Update
 * that ticks the barracks and loadout windows, prefixes that hand ObjectDB and ZNetScene to
 * AdminPanel on Awake, and AdminPlayers, which reads and edits the server's admin and ban lists. A
 * client calls Ask, which sends a request over RequestRpc. The server's OnRequest throttles it,
 * checks it, runs Apply and answers over ResultRpc with a package from Build. The client's
 * OnResult parses that package with Read into Current and passes the notice to
 * AdminPanel.PlayersArrived. On the host, Ask runs Apply, Build and Read itself without any RPC,
 * so Build and Read must keep the same field order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Jotunn.Configs;
using Jotunn.Managers;
using MidgardPlus;
using MidgardPlus.Content;

namespace MidgardPlus.Content;

internal static partial class AdminPanel
{
    private enum Nav { Home, Server, GameSettings, Admin }
    private enum Tab { Commands, Items, Creatures, Settings, Mods, Supporters, Leaderboard, Factions, Guide, Players, Audit, Presets }
    private enum GuidePage { Player, Admin }
    private enum Mode { Local, ServerOnly, Dual }
    private enum Scope { All, Server, Yours, Follows, Keys }
}

// The barracks and loadout windows tick at the end of the local player's Update. If either
// trips up, both are closed and the error is logged once.
[HarmonyPatch]
internal static class CompanionBarracksUiPatches
{
    /// <summary>
    /// Once set, it is never cleared here, so later failures still close both windows but log
    /// nothing.
    /// </summary>
    private static bool _failed;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "Update")]
    private static void Watch(Player __instance)
    {
        // Every Player instance runs Update, but only the local player's call drives the windows.
        if (__instance != Player.m_localPlayer) return;
        if (!AdminPanel.BarracksOpen && !AdminPanel.LoadoutOpen) return;
        // Paired with Timing.Add in the finally block, so the time is counted even when a tick
        // throws.
        long begin = Timing.Begin();
        try
        {
            AdminPanel.BarracksTick();
            AdminPanel.LoadoutTick();
        }
        catch (Exception exc)
        {
            if (!_failed)
            {
                _failed = true;
                Plugin.Log.LogError("The barracks window tripped up and closed. The game carries on, and this is only logged once. " + exc);
            }
            // Both windows close whichever tick threw, since the catch can't tell which one
            // failed.
            AdminPanel.CloseBarracks();
            AdminPanel.CloseLoadout(false);
        }
        finally { Timing.Add(TickTiming, begin); }
    }

    /// <summary>
    /// The id of the timing bucket that each tick's elapsed time is added to.
    /// </summary>
    private static readonly int TickTiming = Timing.Part("The barracks and loadout windows after Player.Update");
}

/// <summary>
/// Records the game's own items before anything else runs on ObjectDB.Awake.
/// </summary>
[HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class AdminItemOrigins
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Remember(ObjectDB __instance) => AdminPanel.RememberVanilla(__instance);
}

/// <summary>
/// Records the game's own prefabs before anything else runs on ZNetScene.Awake.
/// </summary>
[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class AdminPrefabOrigins
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Remember(ZNetScene __instance) => AdminPanel.RememberVanillaPrefabs(__instance);
}
/// <summary>
/// What the Players tab shows, counted server side. The lists live in ZNet, and so does the code
/// that kicks and bans, which is why asking the server is one request and one answer rather than a
/// command. Everything written down stays an edit on the server's own lists.
/// </summary>
internal static class AdminPlayers
{
    /// <summary>
    /// Requests travel from client to server under RequestRpc, and answers come back to the asking
    /// peer under ResultRpc.
    /// </summary>
    internal const string RequestRpc = "MidgardPlus_AdminPlayers";
    internal const string ResultRpc = "MidgardPlus_AdminPlayersResult";

    /// <summary>
    /// Written first in every package in both directions, so a side with a different layout gets a
    /// notice instead of misreading the rest.
    /// </summary>
    private const int Format = 1;
    /// <summary>
    /// The upper bound that Count accepts for any list length read from an answer.
    /// </summary>
    private const int MaxCount = 2000;
    // Held back so a held key or a fast double-click can't turn into several requests.
    private const float Cooldown = 0.25f;

    /// <summary>
    /// Reflection handles into ZNet's private lists and helpers. A null handle makes Apply answer
    /// "lists not loaded", and Build writes the affected flags as false.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZNet, SyncedList> AdminListRef = SafeAccess.FieldRef<ZNet, SyncedList>("m_adminList");
    private static readonly AccessTools.FieldRef<ZNet, SyncedList> BannedListRef = SafeAccess.FieldRef<ZNet, SyncedList>("m_bannedList");
    private static readonly Func<ZNet, SyncedList, string, bool> ContainsId = SafeAccess.Call<Func<ZNet, SyncedList, string, bool>>(typeof(ZNet), "ListContainsId");
    private static readonly System.Reflection.MethodInfo SendAdminList = AccessTools.Method(typeof(ZNet), "SendAdminList");
    /// <summary>
    /// The time of the last accepted request from each peer uid, used for the Cooldown check.
    /// </summary>
    private static readonly Dictionary<long, float> LastRequest = new();

    // Local copy of the last answer, so the Players tab can draw the server's view beside its own.
    internal static Lists Current;

    /// <summary>
    /// You marks the row whose id matches the id the answer was built for, which is the asker.
    /// </summary>
    internal sealed class Person { public string Name; public string Id; public bool Admin; public bool Banned; public bool You; }
    internal sealed class Lists
    {
        public readonly List<Person> Online = new();
        public readonly List<string> Admins = new();
        public readonly List<string> Banned = new();
        public bool Dedicated;
    }

    // Kicking or banning yourself is refused, and so is taking yourself off the admin list when
    // that would leave no admin behind.
    internal static void Ask(string action, string target)
    {
        ZNet net = ZNet.instance;
        if (net == null) return;

        // On the host, Apply runs directly, then the package from Build is read straight back, so
        // Current and the notice come out the same way a remote client would see them.
        if (net.IsServer())
        {
            string notice = Apply(LocalName(), AdminLock.LocalFullId(), action, target);
            Read(Build(notice, AdminLock.LocalFullId()), out notice);
            AdminPanel.PlayersArrived(notice, true);
            return;
        }

        ZNetPeer server = net.GetServerPeer();
        if (server == null || ZRoutedRpc.instance == null)
        {
            AdminPanel.PlayersArrived(Loc.T("tabs_no_server"), true);
            return;
        }
        // Layout is Format, action, target, which is the order OnRequest reads them in.
        var package = new ZPackage();
        package.Write(Format);
        package.Write(action ?? "");
        package.Write(target ?? "");
        ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RequestRpc, package);
    }

    internal static void OnRequest(long sender, ZPackage package)
    {
        ZNet net = ZNet.instance;
        if (net == null || !net.IsServer() || package == null || ZRoutedRpc.instance == null) return;
        ZNetPeer peer = net.GetPeer(sender);
        if (peer == null || peer.m_socket == null) return;

        float now = Time.realtimeSinceStartup;
        // With a 0.25 s cooldown, requests at 10.00 and 10.10 keep only the first, and the second
        // gets no answer at all. One at 10.30 is accepted, because the stamp moves only on
        // accepted requests.
        if (LastRequest.TryGetValue(sender, out float last) && now - last < Cooldown) return;
        LastRequest[sender] = now;

        int format;
        string action, target;
        // A malformed package is logged and dropped without any answer.
        try { format = package.ReadInt(); action = package.ReadString(); target = package.ReadString(); }
        catch (Exception exc)
        {
            Plugin.Log.LogWarning("Could not read a player list request from peer " + sender + ": " + exc.Message);
            return;
        }

        // The socket host name serves as the asker's account id, both for the lock check and for
        // Apply's self checks.
        string host = peer.m_socket.GetHostName();
        string notice; bool granted = false;
        // Checks run in order: format, then server admin status, then the panel's own id list.
        // Only a request that passes all three is applied.
        if (format != Format) notice = Loc.T("tabs_format_talk");
        else if (!AdminPanel.IsAdmin(sender))
        {
            notice = Loc.T("tabs_only_admins");
            Plugin.Log.LogWarning("Peer " + sender + " (" + peer.m_playerName + ") asked for the admin player list without being an admin.");
        }
        else if (!AdminLock.PeerAllowed(host))
        {
            // Being on the server's list isn't enough once Admin panel Steam IDs is filled in.
            notice = AdminLock.Locked;
            Plugin.Log.LogWarning("Peer " + sender + " (" + peer.m_playerName + ") is an admin but isn't on Admin panel Steam IDs, so their player list request was refused.");
        }
        else { granted = true; notice = Apply(peer.m_playerName, host, action, target); }

        // A refused answer carries only the notice and a false flag, so the asker's Read clears
        // Current.
        ZPackage answer = granted ? Build(notice, host) : Refusal(notice);
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, ResultRpc, answer);
    }

    internal static void OnResult(long sender, ZPackage package)
    {
        // Ignored on the server itself and from any sender that ConfigSync.FromServer doesn't
        // accept as the server.
        if (package == null || (ZNet.instance != null && ZNet.instance.IsServer()) || !ConfigSync.FromServer(sender)) return;
        try
        {
            Read(package, out string notice);
            AdminPanel.PlayersArrived(notice, false);
        }
        catch (Exception exc)
        {
            Plugin.Log.LogWarning("Could not read the player list from the server: " + exc.Message);
        }
    }

    private static string LocalName()
    {
        var local = Player.m_localPlayer;
        return local != null ? local.GetPlayerName() : Loc.T("tabs_the_host");
    }

    /// <summary>
    /// Returns the notice to show. The action is trimmed and lower-cased, so "KICK" behaves like
    /// "kick". An empty action or "list" changes nothing and returns an empty notice.
    /// </summary>
    private static string Apply(string who, string whoId, string action, string target)
    {
        ZNet net = ZNet.instance;
        SyncedList admins = net != null && AdminListRef != null ? AdminListRef.Invoke(net) : null;
        SyncedList banned = net != null && BannedListRef != null ? BannedListRef.Invoke(net) : null;
        action = (action ?? "").Trim().ToLowerInvariant();
        if (action == "list" || action.Length == 0) return "";
        // A non-null admins list implies ZNet.instance is set, which FindPeer below relies on.
        if (admins == null || banned == null || ContainsId == null) return Loc.T("tabs_lists_not_loaded");

        target = Clean(target);
        if (target == null) return Loc.T("tabs_bad_id");

        // If the target is online, lists store the peer's own host name, and otherwise the id
        // exactly as typed.
        ZNetPeer peer = FindPeer(target);
        string whom = peer != null ? peer.m_playerName + " (" + target + ")" : target;
        string account = peer != null ? peer.m_socket.GetHostName() : target;
        // Self means the target and the asker's id are equal once both are put through
        // AdminLock.FullId.
        bool self = SameId(target, whoId);

        switch (action)
        {
            case "admin":
                if (ContainsId(net, admins, target)) return Loc.T("tabs_already_admin", whom);
                // The account is added, not the raw target, so an online player is listed under
                // their socket id.
                admins.Add(account);
                Resend(net);
                Plugin.Log.LogInfo("Admin " + who + " made " + whom + " an admin.");
                return Loc.T("tabs_now_admin", whom);
            case "unadmin":
                // Every entry that matches under FullId is removed. When removing yourself, the
                // request is refused if those matches are the whole list: with entries [you, you']
                // the count is 2, which is not more than 2, so it is refused, while [you, you', B]
                // gives 3 and is allowed.
                List<string> had = Matching(admins, target);
                if (had.Count == 0) return Loc.T("tabs_not_on_admin_list", whom);
                if (self && admins.Count() <= had.Count) return Loc.T("tabs_last_admin");
                foreach (string name in had) admins.Remove(name);
                Resend(net);
                Plugin.Log.LogInfo("Admin " + who + " took " + whom + " off the admin list.");
                return Loc.T("tabs_not_admin_anymore", whom);
            case "kick":
                if (self) return Loc.T("tabs_kick_self");
                // The host of a listen server can't be kicked or banned, but on a dedicated server
                // IsHost is always false.
                if (IsHost(target)) return Loc.T("tabs_kick_host");
                if (peer == null) return Loc.T("tabs_not_online", whom);
                net.Kick(peer.m_socket.GetHostName());
                Plugin.Log.LogInfo("Admin " + who + " kicked " + whom + ".");
                return Loc.T("tabs_kicked", whom);
            case "ban":
                if (self) return Loc.T("tabs_ban_self");
                if (IsHost(target)) return Loc.T("tabs_ban_host");
                if (ContainsId(net, banned, target)) return Loc.T("tabs_already_banned", whom);
                // Offline ids can be banned too; the kick happens only when the player is online.
                banned.Add(account);
                if (peer != null) net.Kick(peer.m_socket.GetHostName());
                Plugin.Log.LogInfo("Admin " + who + " banned " + whom + ".");
                return Loc.T("tabs_banned_done", whom);
            case "unban":
                List<string> was = Matching(banned, target);
                if (was.Count == 0) return Loc.T("tabs_not_banned", whom);
                // Unlike the admin changes, the banned list is not pushed out with Resend.
                foreach (string name in was) banned.Remove(name);
                Plugin.Log.LogInfo("Admin " + who + " unbanned " + whom + ".");
                return Loc.T("tabs_unbanned", whom);
        }
        return Loc.T("tabs_unknown_action");
    }

    // Pushes the changed admin list out to the connected players.
    private static void Resend(ZNet net)
    {
        // Invoked by reflection with no arguments. If sending fails, the change to the list stays
        // and only a warning is logged.
        try { SendAdminList?.Invoke(net, null); }
        catch (Exception exc) { Plugin.Log.LogWarning("Changed the admin list but couldn't send it out to players right away: " + exc.Message); }
    }

    // Letters, digits, '_' and '-' only, at most 64 characters.
    private static string Clean(string text)
    {
        // For example, "  ab_12-c " becomes "ab_12-c", while "ab 12" is rejected because of the
        // inner space.
        string id = (text ?? "").Trim();
        if (id.Length == 0 || id.Length > 64) return null;
        foreach (char c in id)
            if (!char.IsLetterOrDigit(c) && c != '_' && c != '-') return null;
        return id;
    }

    private static bool SameId(string a, string b)
    {
        // Empty ids never match, so an empty asker id can't count as self.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        return string.Equals(AdminLock.FullId(a), AdminLock.FullId(b), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsHost(string target)
    {
        ZNet net = ZNet.instance;
        // A host player exists only on a non-dedicated server, and its id is the local one.
        return net != null && !net.IsDedicated() && SameId(target, AdminLock.LocalFullId());
    }

    private static ZNetPeer FindPeer(string target)
    {
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            if (peer != null && peer.IsReady() && peer.m_socket != null && SameId(peer.m_socket.GetHostName(), target)) return peer;
        return null;
    }

    private static List<string> Matching(SyncedList list, string target)
    {
        var result = new List<string>();
        // Iterates over a copy of the entries, and the caller removes matches afterwards.
        foreach (string entry in new List<string>(list.GetList()))
            if (SameId(entry, target)) result.Add(entry);
        return result;
    }

    private static ZPackage Refusal(string message)
    {
        var package = new ZPackage();
        package.Write(Format);
        package.Write(message ?? "");
        package.Write(false);
        return package;
    }

    /// <summary>
    /// Layout: Format, message, true, dedicated flag, peer count, then name, id, admin, banned and
    /// you for each peer, then the admin list and the banned list. Read consumes these in exactly
    /// this order.
    /// </summary>
    private static ZPackage Build(string message, string forId)
    {
        ZNet net = ZNet.instance;
        SyncedList admins = AdminListRef != null ? AdminListRef.Invoke(net) : null;
        SyncedList banned = BannedListRef != null ? BannedListRef.Invoke(net) : null;

        var package = new ZPackage();
        package.Write(Format);
        package.Write(message ?? "");
        package.Write(true);
        package.Write(net.IsDedicated());

        var peers = new List<ZNetPeer>();
        foreach (ZNetPeer peer in net.GetPeers())
            if (peer != null && peer.IsReady() && peer.m_socket != null) peers.Add(peer);
        package.Write(peers.Count);
        foreach (ZNetPeer peer in peers)
        {
            string id = peer.m_socket.GetHostName();
            package.Write(peer.m_playerName ?? "");
            package.Write(id ?? "");
            package.Write(admins != null && ContainsId != null && ContainsId(net, admins, id));
            package.Write(banned != null && ContainsId != null && ContainsId(net, banned, id));
            package.Write(SameId(id, forId));
        }
        WriteList(package, admins);
        WriteList(package, banned);
        return package;
    }

    private static void WriteList(ZPackage package, SyncedList list)
    {
        // A missing list is written as a count of zero, so the reader still finds a count where it
        // expects one.
        var entries = list != null ? new List<string>(list.GetList()) : new List<string>();
        package.Write(entries.Count);
        foreach (string entry in entries) package.Write(entry ?? "");
    }

    private static void Read(ZPackage package, out string message)
    {
        package.SetPos(0);
        // A format mismatch returns a notice and leaves Current as it was.
        if (package.ReadInt() != Format) { message = Loc.T("tabs_format_read"); return; }
        message = package.ReadString();
        // The flag is false in refusals, so there are no lists to read and the old view is
        // dropped.
        if (!package.ReadBool()) { Current = null; return; }

        var lists = new Lists { Dedicated = package.ReadBool() };
        int online = Count(package);
        for (int i = 0; i < online; i++)
            lists.Online.Add(new Person { Name = package.ReadString(), Id = package.ReadString(), Admin = package.ReadBool(), Banned = package.ReadBool(), You = package.ReadBool() });
        int admins = Count(package);
        for (int i = 0; i < admins; i++) lists.Admins.Add(package.ReadString());
        int banneds = Count(package);
        for (int i = 0; i < banneds; i++) lists.Banned.Add(package.ReadString());
        Current = lists;
    }

    private static int Count(ZPackage package)
    {
        int count = package.ReadInt();
        // A count outside 0 to 2000 throws before any loop runs. OnResult catches this and logs a
        // warning.
        if (count < 0 || count > MaxCount) throw new InvalidOperationException("list size " + count + " is out of range");
        return count;
    }
}
