// Stand-in for the mod ValheimCuisine (BrariTo.ValheimCuisine): one kind of special soil. Its index is
// what markers and plants store; its piece is the Cultivator piece that makes it; the plants it names
// need it and grow on it in any biome.
using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimCuisine
{
    public sealed class SoilDefinition
    {
        public readonly int Index;
        public readonly string PrefabName;
        public readonly string DisplayName;
        public readonly string DefaultCost;
        public readonly string[] Plants;
        public ConfigEntry<string> Cost;
        public Material OverlayMaterial;
        public Piece Piece;

        public SoilDefinition(int index, string prefabName, string displayName, string defaultCost, params string[] plants)
        {
            Index = index;
            PrefabName = prefabName;
            DisplayName = displayName;
            DefaultCost = defaultCost;
            Plants = plants;
            OverlayMaterial = new Material(Shader.Find("ValheimCuisine/SoilOverlay")) { name = prefabName + " overlay" };
        }

        public bool IgnoresBiomeFor(string plant) => Plants.Contains(plant, StringComparer.OrdinalIgnoreCase);
    }
}
