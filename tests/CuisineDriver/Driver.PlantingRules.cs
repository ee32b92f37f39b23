// Test helper for tests/GroundworkFarmingCompatTests.cs: the CuisineDriver's scenario
// (Groundwork's planting rules consult Cuisine's soils).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CuisineDriver
{
    public sealed partial class Driver
    {
        private static bool PlantedAt(string prefab, Vector3 at) => UnityEngine.Object.FindObjectsOfType<Plant>().Any(p => Utils.GetPrefabName(p.gameObject) == prefab
            && Vector3.Distance(p.transform.position, at) < 0.01f && p.GetComponent<ZNetView>().GetZDO() != null);

        /// <summary>planting-rules: the growth YAML lets the toadstool and the carrot stand only in the Swamp; the spore soil frees the toadstool.</summary>
        private static IEnumerator PlantingRules()
        {
            Type growth = Gw("GrowthOverrideSystem");
            Call(growth, "Load", "plants:\n  - { prefab: VC_Sapling_Toadstool, biomes: { names: [Swamp] } }\n  - { prefab: sapling_carrot, biomes: { names: [Swamp] } }\n", "test.yml");
            // Cuisine's toadstool sapling, which needs its spore soil: here a copy of the carrot's.
            GameObject root = new GameObject("toadstool prefab");
            root.SetActive(false);
            GameObject toadstool = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("sapling_carrot"), root.transform, false);
            toadstool.name = "VC_Sapling_Toadstool";
            ZNetScene.instance.m_prefabs.Add(toadstool);
            Traverse.Create(ZNetScene.instance).Field<Dictionary<int, GameObject>>("m_namedPrefabs").Value[toadstool.name.GetStableHashCode()] = toadstool;
            Table("Cultivator").m_pieces.Add(toadstool);
            Bag("Pukeberries", 10);
            Bag("CarrotSeeds", 10);
            Vector3 spore = new Vector3(0f, 0f, -8f), plain = new Vector3(12f, 0f, -8f);
            yield return Select("Cultivator", "VC_Soil_SporeInfused");
            yield return Place(spore);
            Report("biome", Heightmap.FindBiome(spore));
            yield return Select("Cultivator", "VC_Sapling_Toadstool");
            yield return Place(spore + Vector3.right);
            Report("toadstool.spore", PlantedAt("VC_Sapling_Toadstool", spore + Vector3.right));
            yield return Place(plain);
            Report("toadstool.plain", PlantedAt("VC_Sapling_Toadstool", plain));
            yield return Select("Cultivator", "sapling_carrot");
            yield return Place(spore + Vector3.left);
            Report("carrot.spore", PlantedAt("sapling_carrot", spore + Vector3.left));
            // Without the YAML's biomes the carrot is planted there.
            Call(growth, "Load", "plants: []\n", "test.yml");
            yield return Place(spore + Vector3.left);
            Report("carrot.spore.no_rule", PlantedAt("sapling_carrot", spore + Vector3.left));
        }
    }
}
