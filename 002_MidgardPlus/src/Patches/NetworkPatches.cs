using HarmonyLib;

namespace MidgardPlus.Patches
{
    /// <summary>
    /// Carries the settings between the server and its players: a client joining a server rules its session by
    /// the server's values from the start, the server sends its package to each player once that player is known,
    /// and leaving the server puts the player's own values back.
    /// </summary>
    [HarmonyPatch]
    internal static class NetworkPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static void Joining(ZNet __instance)
        {
            if (__instance != null && !__instance.IsServer())
            {
                ConfigSync.BeginRemoteSession();
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static void SendToNewPlayer(ZNet __instance, ZRpc rpc)
        {
            if (__instance == null || !__instance.IsServer() || ZRoutedRpc.instance == null)
            {
                return;
            }
            ZNetPeer peer = __instance.GetPeer(rpc);
            if (peer == null)
            {
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, ConfigSync.RpcName, ConfigSync.BuildPackage());
            Plugin.Detail("Sent the settings to " + peer.m_playerName + ".");
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static void Leaving(ZNet __instance)
        {
            if (__instance != null && !__instance.IsServer() && ConfigSync.RemoteSession)
            {
                ConfigSync.ClearServerValues();
            }
        }
    }
}
