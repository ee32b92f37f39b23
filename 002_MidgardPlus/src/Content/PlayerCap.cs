using BepInEx.Configuration;
using HarmonyLib;

namespace MidgardPlus.Content
{
    /// <summary>
    /// "Most players": how many players a dedicated server lets in at once, read as each one joins. A host playing in
    /// their own game keeps the game's 10.
    /// </summary>
    [HarmonyPatch]
    internal static partial class PlayerCap
    {
        public static ConfigEntry<int> MostPlayers;

        private static readonly AccessTools.FieldRef<ZNet, int> Limit = AccessTools.FieldRefAccess<ZNet, int>("m_serverPlayerLimit");

        [HarmonyPrefix, HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static void Admit(ZNet __instance)
        {
            if (MostPlayers != null && __instance.IsServer() && __instance.IsDedicated()) Limit(__instance) = MostPlayers.Value;
        }
    }
}
