/*
 * Finds the sapling piece for a grown prefab by walking every prefab in ZNetScene and taking the
 * first that has both Plant and Piece and lists a grown prefab of the same name. Each hit is
 * cached in Known by prefab name, so later calls skip the walk; a miss is not cached and walks
 * again on every call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>What is sown for what grows.</summary>
    internal static partial class Planting
    {
        /// <summary>The sapling piece whose plant grows into this pickable's prefab, looked up once per prefab; null when none does.</summary>
        public static GameObject SaplingFor(GameObject gameObject)
        {
            if (gameObject == null || ZNetScene.instance == null) return null;
            string grown = Utils.GetPrefabName(gameObject);
            // A cached sapling that Unity has since destroyed compares equal to null, so it is
            // looked up again and replaced.
            if (Known.TryGetValue(grown, out GameObject known) && known != null) return known;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                Plant plant = prefab != null ? prefab.GetComponent<Plant>() : null;
                if (plant == null || prefab.GetComponent<Piece>() == null || plant.m_grownPrefabs == null) continue;
                foreach (GameObject becomes in plant.m_grownPrefabs)
                {
                    if (becomes != null && becomes.name == grown)
                    {
                        Known[grown] = prefab;
                        return prefab;
                    }
                }
            }
            return null;
        }

        private static readonly Dictionary<string, GameObject> Known = new Dictionary<string, GameObject>(StringComparer.Ordinal);
    }
}
