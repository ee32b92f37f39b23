using UnityEngine;

namespace Groundwork;

/// <summary>
/// The hooks that mass planting (several crops per click, paid through shared materials) plugs into.
/// Mass planting itself is not in this code, so no placement is ever deferred, paid from shared
/// materials or committed with a seed here.
/// </summary>
internal static class MassPlantingSystem
{
    /// <summary>True while a mass placement rebuilds the preview itself after an inventory change.</summary>
    internal static bool DeferInventoryPreview(Player player) => false;

    /// <summary>True when the piece's materials are charged through a shared material request.</summary>
    internal static bool UsesSharedMaterials(Player player, Piece piece) => false;

    /// <summary>Called from PlacePiece's IL right after the instance is made; hands it back unchanged.</summary>
    internal static GameObject RecordMaterialPlacement(GameObject placed) => placed;

    /// <summary>True for an instance whose seed was already charged by a committed mass placement.</summary>
    internal static bool HasCommittedCultivationSeed(GameObject placed) => false;
}
