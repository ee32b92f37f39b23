using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MoreStacks
{
    [BepInPlugin(GUID, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "obvoria.morestacks";
        public const string Name = "MoreStacks";
        public const string Version = "1.0.1";

        // Custom RPC to sync the multiplier from the server to connecting clients.
        private const string RpcName = "MoreStacks_Multiplier";

        public static ConfigEntry<int> Multiplier;
        private static ManualLogSource log;
        /// <summary>
        /// Null means no server value is in effect. It is set only on a non-server peer and cleared
        /// on shutdown, which makes the local config apply again.
        /// </summary>
        private static int? serverValue;

        private void Awake()
        {
            log = Logger;
            Multiplier = Config.Bind(
                "General",
                "Multiplier",
                4,
                "Multiplier applied to the max stack size of every stackable item (stack size > 1). " +
                "When connected to a server, the server's value is used.");

            new Harmony(GUID).PatchAll();
        }

        // The value that is actually applied: the server's value when connected to a
        // server, otherwise the local config value.
        private static int ActiveMultiplier
        {
            get
            {
                int v = serverValue.HasValue ? serverValue.Value : Multiplier.Value;
                // Zero or negative values, local or from the server, are clamped to 1 so stack
                // sizes never drop below the original.
                return v < 1 ? 1 : v;
            }
        }

        // Original stack sizes keyed by item, so re-applying always computes from the
        // original value rather than compounding an already-multiplied one.
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, int> originals =
            new Dictionary<ItemDrop.ItemData.SharedData, int>();

        public static void Apply(ObjectDB db)
        {
            if (db == null)
                return;

            int mult = ActiveMultiplier;
            int count = 0;
            foreach (GameObject go in db.m_items)
            {
                if (go == null)
                    continue;
                ItemDrop drop = go.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null)
                    continue;

                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                if (shared == null)
                    continue;

                // Skip items that don't stack to at least 2; those stay untouched.
                int baseline;
                // A cached item keeps being scaled even if its live size has since been changed.
                // Items first seen at size 1 or below are never cached, so a later pass checks
                // them again.
                if (!originals.TryGetValue(shared, out baseline))
                {
                    if (shared.m_maxStackSize <= 1)
                        continue;
                    baseline = shared.m_maxStackSize;
                    originals[shared] = baseline;
                }

                // Scales from the stored baseline, so repeated calls never compound: a baseline of
                // 50 with a multiplier of 4 gives 200 on every run. There is no overflow check on
                // the product.
                shared.m_maxStackSize = baseline * mult;
                count++;
            }

            log.LogInfo("Stack size x" + mult + " applied to " + count + " item(s)" + (serverValue.HasValue ? " (server value)" : ""));
        }

        // Register the multiplier RPC on each new peer connection.
        public static void OnPeerConnected(ZNetPeer peer)
        {
            // The client side must be registered on every new connection before the server's call
            // arrives, or the value is not delivered.
            peer.m_rpc.Register<int>(RpcName, new System.Action<ZRpc, int>(OnReceiveMultiplier));
        }

        // Server side: send the current multiplier to a (re)connected peer once their
        // ZRpc is ready (on PeerInfo, which covers client (re)connects).
        public static void OnPeerInfo(ZRpc rpc)
        {
            ZNet net = ZNet.instance;
            if (net != null && net.IsServer())
                rpc.Invoke(RpcName, new object[] { Multiplier.Value });
        }

        // Client side: a value received from the server overrides the local config.
        private static void OnReceiveMultiplier(ZRpc rpc, int value)
        {
            ZNet net = ZNet.instance;
            // A server, or a game with no network instance, ignores received values, so a host's
            // own config is never overridden.
            if (net == null || net.IsServer())
                return;

            serverValue = value;
            // ObjectDB.instance may be null here, and Apply returns early in that case. The
            // received value still applies on the next database load.
            Apply(ObjectDB.instance);
        }

        public static void OnDisconnected()
        {
            // Stack sizes already scaled stay as they are until the next Apply call.
            serverValue = null;
        }
    }

    // Re-apply the multiplier after the item database (re)loads, which happens on
    // connect too (ObjectDB.CopyOtherDB). The postfix runs with the lowest priority,
    // after other patches (like the server-synced item values), so our value wins.
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_Patch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ObjectDB __instance)
        {
            Plugin.Apply(__instance);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDB_CopyOtherDB_Patch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ObjectDB __instance)
        {
            Plugin.Apply(__instance);
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    internal static class ZNet_OnNewConnection_Patch
    {
        private static void Postfix(ZNetPeer peer)
        {
            Plugin.OnPeerConnected(peer);
        }
    }

    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    internal static class ZNet_RPC_PeerInfo_Patch
    {
        private static void Postfix(ZRpc rpc)
        {
            Plugin.OnPeerInfo(rpc);
        }
    }

    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    internal static class ZNet_Shutdown_Patch
    {
        private static void Postfix()
        {
            Plugin.OnDisconnected();
        }
    }
}
