using System;
using HarmonyLib;
using UnityEngine;

namespace Groundwork;

/// <summary>
/// Groundwork's planting. With CraftFrom's material contract active, a crop the local player plants
/// (a sapling, or a forage the cultivator plants) is counted through CraftFrom and paid through one
/// material request with the placement inside it; a seed so committed is marked for the refund at
/// once, and the placement ghost is rebuilt once the request is done. How many crops one click plants
/// (mass planting's several-crops layout) is described nowhere, so one click plants one crop.
/// Planting a crop follows Cuisine's soils and the growth YAML's plant biomes.
/// </summary>
internal static class MassPlantingSystem
{
    private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> PlacementStatus =
        AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");

    /// <summary>The player whose build input is placing the selected piece.</summary>
    private static Player placing;
    /// <summary>The player whose placement runs inside a material request, and the crop it made.</summary>
    private static Player planting;
    private static GameObject placed;
    /// <summary>The bill a request paid this frame: the placing code's own payment of it is skipped.</summary>
    private static Player paidBy;
    private static Piece.Requirement[] paidBill;
    private static int paidFrame;

    /// <summary>True while a mass placement rebuilds the preview itself after an inventory change.</summary>
    internal static bool DeferInventoryPreview(Player player) => player != null && player == planting;

    /// <summary>
    /// True when the piece's materials are charged through a shared material request: a crop planted by
    /// the local player (or replanted for them by Path of Valheiman) while CraftFrom's contract is active.
    /// </summary>
    internal static bool UsesSharedMaterials(Player player, Piece piece) =>
        CraftFromCompatSystem.IsActive && player != null &&
        (player == Player.m_localPlayer || player == PathOfValheimanCompatSystem.ReplantPlayer) && IsCrop(piece);

    private static bool IsCrop(Piece piece) =>
        piece != null && (piece.GetComponent<Plant>() != null || CultivationSystem.IsManagedPiece(piece));

    /// <summary>Called from PlacePiece's IL right after the instance is made; hands it back unchanged.</summary>
    internal static GameObject RecordMaterialPlacement(GameObject placed)
    {
        if (planting != null && MassPlantingSystem.placed == null) MassPlantingSystem.placed = placed;
        return placed;
    }

    /// <summary>
    /// True for an instance whose seed was already charged by a committed mass placement: the crop made
    /// inside a material request, which commits its materials as soon as the crop is verified made.
    /// </summary>
    internal static bool HasCommittedCultivationSeed(GameObject placed) =>
        placed != null && planting != null && placed == MassPlantingSystem.placed;

    /// <summary>
    /// Whether the crop may be planted here: Cuisine's soil rules accept it (a plant that needs a soil
    /// only on that soil), and a plant with biomes in the growth YAML stands in one of them, unless the
    /// soil here frees it from its biome.
    /// </summary>
    internal static bool CanPlant(Piece piece, Vector3 at)
    {
        string prefab = Utils.GetPrefabName(piece.gameObject);
        // Without Cuisine's bound predicates, Cuisine's own placement rules stay in charge.
        if (ValheimCuisineCompat.PlantingAvailable && !ValheimCuisineCompat.Accepts(at, prefab)) return false;
        Plant plant = piece.GetComponent<Plant>();
        return plant == null || GrowthOverrideSystem.AllowsBiome(plant, at);
    }

    /// <summary>Plants one crop inside one material request; false when nothing was planted.</summary>
    private static bool PlantThroughRequest(Player player, Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool instant)
    {
        bool made = false;
        planting = player;
        placed = null;
        try
        {
            using IDisposable request = CraftFromCompatSystem.Request(player, piece, 1, () => CanPlant(piece, pos),
                (units, commit) => CraftFromCompatSystem.ExecutePlacement(() => player.PlacePiece(piece, pos, rot, doAttack, instant),
                    () => placed != null, commit),
                units => { },
                (units, error) =>
                {
                    if (units <= 0) return;
                    made = true;
                    paidBy = player;
                    paidBill = piece.m_resources;
                    paidFrame = Time.frameCount;
                });
        }
        catch (Exception error)
        {
            GroundworkPlugin.ModLogger.LogWarning("Shared planting failed: " + error.GetBaseException().Message);
        }
        finally
        {
            made &= placed != null;
            planting = null;
            placed = null;
        }
        // A replant sets the crop where the harvest stood, away from the player's ghost.
        if (player.GetSelectedPiece() != null && player != PathOfValheimanCompatSystem.ReplantPlayer)
            CraftFromCompatSystem.RefreshPlacementGhost(player);
        return made;
    }

    /// <summary>The player's own placing of the selected piece (the build click).</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
    private static class BuildInput
    {
        private static void Prefix(Player __instance, out Player __state)
        {
            __state = placing;
            placing = __instance;
        }

        private static void Finalizer(Player __state) => placing = __state;
    }

    /// <summary>
    /// A crop the player places (or Path of Valheiman replants for them) with shared materials is
    /// placed inside the material request that pays it.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
    private static class Place
    {
        private static bool Prefix(Player __instance, Piece piece, Vector3 pos, Quaternion __2, bool __3, bool __4, ref bool __result)
        {
            if (planting != null || (__instance != placing && __instance != PathOfValheimanCompatSystem.ReplantPlayer) ||
                !UsesSharedMaterials(__instance, piece)) return true;
            __result = PlantThroughRequest(__instance, piece, pos, __2, __3, __4);
            return false;
        }
    }

    /// <summary>The request already paid the bill; the placing code's own payment of it that frame is skipped.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
    private static class Paid
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Player __instance, Piece.Requirement[] requirements)
        {
            if (paidBill == null || requirements != paidBill || __instance != paidBy || Time.frameCount != paidFrame) return true;
            paidBill = null;
            paidBy = null;
            return false;
        }
    }

    /// <summary>The ghost of a crop the planting rules refuse here is not a valid placement.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    private static class Rules
    {
        private static void Postfix(Player __instance)
        {
            GameObject ghost = GameAccess.PlacementGhost(__instance);
            Piece piece = ghost != null ? ghost.GetComponent<Piece>() : null;
            if (!IsCrop(piece) || PlacementStatus(__instance) != Player.PlacementStatus.Valid ||
                CanPlant(piece, ghost.transform.position)) return;
            PlacementStatus(__instance) = Player.PlacementStatus.Invalid;
        }
    }
}
