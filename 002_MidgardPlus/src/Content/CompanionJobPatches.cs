using HarmonyLib;

namespace MidgardPlus.Content
{
    /// <summary>
    /// A kitchen takes a cook the way a Garden sign takes a gardener: use on a cooking station, a
    /// fermenter or a cauldron gives the companion following you the job there, or sends yours working there back to
    /// you; the vanilla use is skipped when it did. The hover tells who works there and how to set it.
    /// </summary>
    [HarmonyPatch]
    internal static class CompanionJobPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.Interact))]
        private static bool CookUse(CookingStation __instance, Humanoid user, bool hold, ref bool __result)
        {
            return Use(__instance, user, hold, ref __result);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.Interact))]
        private static bool VatUse(Fermenter __instance, Humanoid user, bool hold, ref bool __result)
        {
            return Use(__instance, user, hold, ref __result);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.Interact))]
        private static bool CauldronUse(CraftingStation __instance, Humanoid user, bool repeat, ref bool __result)
        {
            return !CompanionJobs.IsCauldron(__instance) || Use(__instance, user, repeat, ref __result);
        }

        private static bool Use(UnityEngine.Component station, Humanoid user, bool hold, ref bool __result)
        {
            if (hold || !CompanionJobs.TryBindOrRelease(user as Player, station.gameObject)) return true;
            __result = true;
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.GetHoverText))]
        private static void CookHover(CookingStation __instance, ref string __result)
        {
            __result += CompanionJobs.HoverLines(JobKind.Cook, __instance, Player.m_localPlayer);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.GetHoverText))]
        private static void VatHover(Fermenter __instance, ref string __result)
        {
            __result += CompanionJobs.HoverLines(JobKind.Cook, __instance, Player.m_localPlayer);
        }
    }
}
