using HarmonyLib;

namespace MidgardPlus.Content
{
    /// <summary>The use keys on a ward: its creator stepping its access, an officer switching a guild ward.</summary>
    [HarmonyPatch]
    internal static class GuildWardsPatches
    {
        [HarmonyPrefix, HarmonyPatch(typeof(PrivateArea), nameof(PrivateArea.Interact))]
        private static bool GuildKeys(PrivateArea __instance, Humanoid human, bool hold, bool alt, ref bool __result)
        {
            if (!GuildWards.Interact(__instance, human, hold, alt)) return true;
            __result = true;
            return false;
        }
    }
}
