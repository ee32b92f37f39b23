using HarmonyLib;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Blowing a companion horn from the bag or the hotbar: it calls a companion of its kind to
    /// your side. The horn is kept.
    /// </summary>
    [HarmonyPatch]
    internal static class CompanionHorn
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
        private static bool Blow(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (!Companion.IsHorn(item, out Role role))
            {
                return true;
            }
            Player player = __instance as Player;
            if (player != null && player == Player.m_localPlayer)
            {
                Companion.Summon(player, role);
            }
            return false;
        }
    }
}
