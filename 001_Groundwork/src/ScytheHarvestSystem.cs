using System;
using System.Collections.Generic;
using UnityEngine;

namespace Groundwork;

/// <summary>
/// Tells farm crops apart from forage: a cultivated pickable is one that some plant grows into.
/// </summary>
internal static class ScytheHarvestSystem
{
    private static readonly HashSet<string> Grown = new(StringComparer.Ordinal);
    private static ZNetScene scanned;
    private static int scannedCount = -1;

    internal static bool IsCultivatedPickable(Pickable pickable) =>
        pickable && IsCultivatedName(Utils.GetPrefabName(pickable.gameObject));

    internal static bool IsCultivatedPickablePrefab(GameObject prefab) =>
        prefab && prefab.GetComponent<Pickable>() && IsCultivatedName(Utils.GetPrefabName(prefab));

    private static bool IsCultivatedName(string name)
    {
        ZNetScene scene = ZNetScene.instance;
        if (!scene) return false;
        // The scene's prefab list only grows while it lives, so its count tells when to rescan.
        if (scanned != scene || scannedCount != scene.m_prefabs.Count)
        {
            Grown.Clear();
            foreach (GameObject prefab in scene.m_prefabs)
            {
                Plant plant = prefab ? prefab.GetComponent<Plant>() : null;
                if (plant == null || plant.m_grownPrefabs == null) continue;
                foreach (GameObject grown in plant.m_grownPrefabs)
                    if (grown && grown.GetComponent<Pickable>()) Grown.Add(grown.name);
            }
            scanned = scene;
            scannedCount = scene.m_prefabs.Count;
        }
        return Grown.Contains(name);
    }
}
