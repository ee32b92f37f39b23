/*
 * Wraps private fields and methods of the game's classes in Harmony delegates that are built once
 * when the class is first used, so callers can reach them without reflecting on every call. Each
 * accessor passes straight through to its cached delegate. PlacementGhost returns a reference, so
 * a caller can assign the player's ghost as well as read it. SetCheated is the single place where
 * ZDOs get marked, and BypassCheatChecks turns that marking off for every caller.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Groundwork;

/// <summary>
/// Thin accessors for the game's private members, and the cheat-flag policy: a ZDO is marked cheated
/// the way the game's CheatUtils does, unless cheat tracking is bypassed.
/// </summary>
internal static class GameAccess
{
    /// <summary>
    /// Each field is looked up by name once and the resulting ref delegate is reused, so every read
    /// is a direct field access on the passed instance.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> NamedPrefabsRef =
        AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");
    private static readonly AccessTools.FieldRef<Player, GameObject> PlacementGhostRef =
        AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
    private static readonly AccessTools.FieldRef<Pickable, ZNetView> PickableViewRef =
        AccessTools.FieldRefAccess<Pickable, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Plant, ZNetView> PlantViewRef =
        AccessTools.FieldRefAccess<Plant, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Beehive, ZNetView> BeehiveViewRef =
        AccessTools.FieldRefAccess<Beehive, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItemRef =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
    /// <summary>
    /// MethodDelegate binds the private instance method to an open delegate whose first parameter
    /// is the target object, so TimeSincePlanted(plant) calls it on that plant.
    /// </summary>
    private static readonly Func<Plant, double> TimeSincePlantedCall =
        AccessTools.MethodDelegate<Func<Plant, double>>(AccessTools.DeclaredMethod(typeof(Plant), "TimeSincePlanted", Type.EmptyTypes));
    private static readonly Func<Plant, float> GrowTimeCall =
        AccessTools.MethodDelegate<Func<Plant, float>>(AccessTools.DeclaredMethod(typeof(Plant), "GetGrowTime", Type.EmptyTypes));
    private static readonly Action<Pickable, GameObject, int, int> DropCall =
        AccessTools.MethodDelegate<Action<Pickable, GameObject, int, int>>(AccessTools.DeclaredMethod(typeof(Pickable), "Drop", new[] { typeof(GameObject), typeof(int), typeof(int) }));

    /// <summary>When set, nothing is marked cheated.</summary>
    internal static bool BypassCheatChecks { get; set; }

    internal static Dictionary<int, GameObject> NamedPrefabs(ZNetScene scene) => NamedPrefabsRef(scene);
    /// <summary>
    /// This returns by ref, so assigning to the result writes the player's m_placementGhost field.
    /// </summary>
    internal static ref GameObject PlacementGhost(Player player) => ref PlacementGhostRef(player);
    internal static ZNetView PickableView(Pickable pickable) => PickableViewRef(pickable);
    internal static ZNetView PlantView(Plant plant) => PlantViewRef(plant);
    internal static ZNetView BeehiveView(Beehive hive) => BeehiveViewRef(hive);
    internal static ItemDrop.ItemData RightItem(Player player) => RightItemRef(player);
    internal static double TimeSincePlanted(Plant plant) => TimeSincePlantedCall(plant);
    internal static float GrowTime(Plant plant) => GrowTimeCall(plant);
    /// <summary>The pickable drops a stack of the item; offset lifts it above the stacks dropped before.</summary>
    internal static void Drop(Pickable pickable, GameObject item, int offset, int stack) => DropCall(pickable, item, offset, stack);

    /// <summary>
    /// A null ZDO is ignored, so callers can pass a view's ZDO without checking it first.
    /// </summary>
    internal static void SetCheated(ZDO zdo, bool cheated)
    {
        if (BypassCheatChecks || zdo == null) return;
        CheatUtils.SetCheated(zdo, cheated);
    }
}
