/*
 * Two Pickable patches that Harmony skips entirely while the PlantEverything compat is active.
 * After Awake, a postfix ensures persistence for planted pieces; before each respawn update, a
 * prefix restores the picked-time cache and, for the fiddlehead prefab only, refreshes the hover
 * proxy.
 */
using HarmonyLib;
using System;

namespace Groundwork {

[HarmonyPatch(typeof(Pickable), nameof(Pickable.Awake))]
internal static class PickableCultivationPersistencePatch {
    private static bool Prepare() {
        return !PlantEverythingCompatSystem.IsActive;
    }

    private static void Postfix(Pickable __instance) {
        CultivationSystem.EnsurePersistedPlantedPiece(__instance);
    }
}

[HarmonyPatch(typeof(Pickable), nameof(Pickable.UpdateRespawn))]
internal static class PickableCultivationFirstCyclePatch {
    private static bool Prepare() {
        return !PlantEverythingCompatSystem.IsActive;
    }

    private static void Prefix(Pickable __instance) {
        CultivationSystem.RestorePickedTimeCache(__instance);
        // The prefab name is compared without regard to case.
        if (string.Equals(Utils.GetPrefabName(__instance.gameObject), "Pickable_Fiddlehead", StringComparison.OrdinalIgnoreCase)) {
            PickableRespawnHoverSystem.RefreshHoverProxy(__instance);
        }
    }
}
}
