/*
 * Limits what the cultivator can remove and lets its removal ray reach items. CheckCanRemovePiece
 * defers to the original unless the piece is managed or the player's cultivator removal is
 * restricted. A managed piece is allowed when it is a planted pickable or an allowed natural one;
 * all other cases are refused. While a cultivator is held, RemovePiece runs with the item layer
 * added to the ray mask, and the mask is restored afterwards.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace Groundwork {

[HarmonyPatch(typeof(Player), nameof(Player.CheckCanRemovePiece))]
internal static class CultivationRemoveProtectionPatch {
    private static bool Prepare() {
        return !PlantEverythingCompatSystem.IsActive;
    }

    private static bool Prefix(Player __instance, Piece piece, ref bool __result) {
        bool isManaged = CultivationSystem.IsManagedPiece(piece);
        // Unmanaged pieces are left to the original check unless removal is restricted for this
        // player.
        if (!isManaged && !CultivationSystem.RestrictsCultivatorRemoval(__instance)) {
            return true;
        }

        if (isManaged) {
            Pickable pickable = piece.GetComponent<Pickable>();
            if (CultivationSystem.IsPlantedPickable(pickable)
                || CultivationSystem.CanRemoveNaturalPickable(__instance, piece)) {
                return true;
            }
        }

        // Refuses removal by setting the result to false and skipping the original.
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
internal static class CultivationRemovalRayPatch {
    private static readonly FieldInfo RemoveMask = AccessTools.Field(typeof(Player), "m_removeRayMask");

    private static bool Prepare() {
        return !PlantEverythingCompatSystem.IsActive;
    }

    private static void Prefix(Player __instance, out int? __state) {
        __state = null;
        if (RemoveMask == null || GameAccess.RightItem(__instance)?.m_shared?.m_name != "$item_cultivator") {
            return;
        }
        CultivationSystem.RefreshNaturalRemovalConfig();
        // The original mask is saved in __state so the finalizer can put it back.
        int original = (int)RemoveMask.GetValue(__instance);
        __state = original;
        RemoveMask.SetValue(__instance, original | LayerMask.GetMask("item"));
    }

    /// <summary>
    /// The finalizer runs even when RemovePiece throws, so the widened mask never persists.
    /// </summary>
    private static void Finalizer(Player __instance, int? __state) {
        if (__state.HasValue) {
            RemoveMask?.SetValue(__instance, __state.Value);
        }
    }
}
}
