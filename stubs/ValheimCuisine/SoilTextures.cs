// Stand-in for the mod ValheimCuisine (BrariTo.ValheimCuisine): the soil textures' settings (tiling,
// lighting, relief, emission), applied to every soil's overlay material when they change.
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimCuisine
{
    public static class SoilTextures
    {
        public static ConfigEntry<float> TileSize;
        public static ConfigEntry<bool> Lit;
        public static ConfigEntry<float> ReliefStrength;
        public static ConfigEntry<float> EmissionStrength;

        internal static void Bind(ConfigFile config)
        {
            TileSize = config.Bind("Textures", "TileSize", 3f, new ConfigDescription("Metres one soil texture tile covers.", new AcceptableValueRange<float>(0.5f, 16f)));
            Lit = config.Bind("Textures", "Lit", true, "Soil overlays take the scene's light.");
            ReliefStrength = config.Bind("Textures", "ReliefStrength", 1f, new ConfigDescription("Strength of the soil's relief (normal map).", new AcceptableValueRange<float>(0f, 2f)));
            EmissionStrength = config.Bind("Textures", "EmissionStrength", 0f, new ConfigDescription("Glow of the soil texture.", new AcceptableValueRange<float>(0f, 2f)));
            TileSize.SettingChanged += (s, e) => OnTileSettingsChanged();
            Lit.SettingChanged += (s, e) => OnLitSettingsChanged();
            ReliefStrength.SettingChanged += (s, e) => OnReliefStrengthChanged();
            EmissionStrength.SettingChanged += (s, e) => OnEmissionStrengthChanged();
            OnTileSettingsChanged();
            OnLitSettingsChanged();
            OnReliefStrengthChanged();
            OnEmissionStrengthChanged();
        }

        /// <summary>The disc texture coordinates follow the tile size, so the overlays are rebuilt.</summary>
        public static void OnTileSettingsChanged()
        {
            foreach (SoilDefinition soil in CultivatorSoils.All) soil.OverlayMaterial.SetFloat("_Tile", TileSize.Value);
            SoilMarker.RebuildAllOverlays();
        }

        public static void OnLitSettingsChanged()
        {
            foreach (SoilDefinition soil in CultivatorSoils.All) soil.OverlayMaterial.SetFloat("_Lit", Lit.Value ? 1f : 0f);
        }

        public static void OnReliefStrengthChanged()
        {
            foreach (SoilDefinition soil in CultivatorSoils.All) soil.OverlayMaterial.SetFloat("_BumpScale", ReliefStrength.Value);
        }

        public static void OnEmissionStrengthChanged()
        {
            foreach (SoilDefinition soil in CultivatorSoils.All) soil.OverlayMaterial.SetFloat("_EmissionStrength", EmissionStrength.Value);
        }
    }
}
