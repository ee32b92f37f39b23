// Stand-in for the mod ValheimCuisine (BrariTo.ValheimCuisine): its cultivator soils. Each soil is a
// Cultivator piece whose cost is a setting ("Item:amount, ..."); placing it cultivates the ground and
// leaves a soil marker there. A plant that needs a soil can be planted only on it, and grows there in
// any biome. A new plant records the soil it was planted in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimCuisine
{
    public static class CultivatorSoils
    {
        public const string MarkerPrefabName = "VC_SoilMarker";
        /// <summary>ZDO int: a marker's soil, and the soil a plant was planted in (0: none).</summary>
        public static readonly int KeySoilIndex = "VC_SoilIndex".GetStableHashCode();
        /// <summary>ZDO float: a marker's radius.</summary>
        public static readonly int KeySoilRadius = "VC_SoilRadius".GetStableHashCode();
        /// <summary>ZDO long: when a marker was placed (network time ticks).</summary>
        public static readonly int KeySoilTime = "VC_SoilTime".GetStableHashCode();

        public static SoilDefinition[] All = Array.Empty<SoilDefinition>();
        public static ConfigEntry<bool> DebugLogging;
        public static ConfigEntry<bool> ShowOverlay;
        public static ConfigEntry<float> Radius;

        /// <summary>Overlays are drawn only where there is a graphics device (not on a dedicated server).</summary>
        public static bool HasGraphics => SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;

        /// <summary>The radius of a soil stroke and of the marker it leaves.</summary>
        public static float SoilRadius => Radius?.Value ?? 3f;

        internal static void Bind(ConfigFile config)
        {
            DebugLogging = config.Bind("General", "DebugLogging", false, "Log where plants are planted and which soil they got.");
            ShowOverlay = config.Bind("Visuals", "ShowOverlay", true, "Draw the soil texture over special soil.");
            ShowOverlay.SettingChanged += (s, e) => SoilMarker.RebuildAllOverlays();
            Radius = config.Bind("Soil", "Radius", 3f, new ConfigDescription("Radius in metres of a soil stroke and its marker.", new AcceptableValueRange<float>(1f, 8f)));
            Radius.SettingChanged += (s, e) => RefreshPieceData(true);
            All = new[]
            {
                new SoilDefinition(1, "VC_Soil_Fertilized", "Fertilized soil", "RottenMeat:1"),
                new SoilDefinition(2, "VC_Soil_PeatEnriched", "Peat-enriched soil", "Wood:2,RottenMeat:1"),
                new SoilDefinition(3, "VC_Soil_GoldenLoam", "Golden loam", "Resin:2,Stone:1"),
                new SoilDefinition(4, "VC_Soil_Primordial", "Primordial soil", "Stone:3"),
                new SoilDefinition(5, "VC_Soil_SporeInfused", "Spore-infused soil", "Pukeberries:2", "VC_Sapling_Toadstool"),
                new SoilDefinition(6, "VC_Soil_EitrFertilized", "Eitr-fertilized soil", "Resin:1,Coins:10"),
            };
            foreach (SoilDefinition soil in All)
            {
                soil.Cost = config.Bind("Costs", soil.PrefabName, soil.DefaultCost, "Cost of " + soil.DisplayName + ": Item:amount, comma-separated.");
                soil.Cost.SettingChanged += (s, e) => RefreshPieceData(true);
            }
        }

        public static SoilDefinition GetByIndex(int index) => All.FirstOrDefault(s => s.Index == index);

        public static SoilDefinition GetByPrefabName(string prefab) =>
            All.FirstOrDefault(s => string.Equals(s.PrefabName, prefab, StringComparison.OrdinalIgnoreCase));

        /// <summary>The plain cultivator strokes, which till over special soil.</summary>
        public static bool IsVanillaCultivate(string prefab) => prefab == "cultivate" || prefab == "cultivate_v2";

        /// <summary>The soil under a point: the newest marker covering it, where the ground is still cultivated.</summary>
        public static SoilDefinition SoilAt(Vector3 position)
        {
            SoilMarker marker = SoilMarker.FindAt(position);
            return marker ? GetByIndex(marker.SoilIndex) : null;
        }

        /// <summary>The soil a plant (or any networked object) recorded.</summary>
        public static SoilDefinition GetSoilOf(Component component)
        {
            ZNetView view = component ? component.GetComponent<ZNetView>() : null;
            return view && view.IsValid() ? GetByIndex(view.GetZDO().GetInt(KeySoilIndex)) : null;
        }

        /// <summary>A plant that needs a soil is planted only on one of its soils; any other piece anywhere.</summary>
        public static bool CanPlantAt(Vector3 position, string piece)
        {
            if (!All.Any(s => s.IgnoresBiomeFor(piece))) return true;
            SoilDefinition soil = SoilAt(position);
            return soil != null && soil.IgnoresBiomeFor(piece);
        }

        /// <summary>Whether the soil under the point lets this plant grow whatever the biome.</summary>
        public static bool BiomeIgnoredAt(Vector3 position, string piece)
        {
            SoilDefinition soil = SoilAt(position);
            return soil != null && soil.IgnoresBiomeFor(piece);
        }

        /// <summary>Reads a cost setting: "Item:amount" entries, comma-separated; an empty text costs nothing.</summary>
        public static bool TryParseCost(string spec, out Piece.Requirement[] requirements, out string error)
        {
            List<Piece.Requirement> rows = new List<Piece.Requirement>();
            requirements = Array.Empty<Piece.Requirement>();
            error = "";
            if (!ObjectDB.instance)
            {
                error = "no item database";
                return false;
            }
            foreach (string entry in (spec ?? "").Split(',').Select(e => e.Trim()).Where(e => e.Length > 0))
            {
                string[] parts = entry.Split(':');
                string item = parts[0].Trim();
                if (parts.Length != 2 || !int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount) || amount < 1)
                {
                    error = "'" + entry + "' is not Item:amount with an amount of at least 1";
                    return false;
                }
                ItemDrop drop = ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>();
                if (!drop)
                {
                    error = "unknown item '" + item + "'";
                    return false;
                }
                rows.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_recover = true });
            }
            requirements = rows.ToArray();
            return true;
        }

        /// <summary>
        /// Gives each soil piece its cost from its setting and the soil radius. A soil whose cost does not
        /// read is taken off the build menu (logged); with log, each applied cost is traced too.
        /// </summary>
        public static void RefreshPieceData(bool log)
        {
            foreach (SoilDefinition soil in All)
            {
                if (!soil.Piece) continue;
                if (TryParseCost(soil.Cost.Value, out Piece.Requirement[] requirements, out string error))
                {
                    soil.Piece.m_enabled = true;
                    if (log) Trace(soil.PrefabName + " costs " + string.Join(", ", requirements.Select(r => r.m_resItem.name + " x" + r.m_amount)));
                }
                else
                {
                    soil.Piece.m_enabled = false;
                    ValheimCuisinePlugin.Log.LogWarning(soil.DisplayName + " is not buildable: cost '" + soil.Cost.Value + "': " + error);
                }
                soil.Piece.m_resources = requirements;
                TerrainOp op = soil.Piece.GetComponent<TerrainOp>();
                if (op) op.m_settings.m_paintRadius = SoilRadius;
            }
        }

        public static void Trace(string message)
        {
            if (DebugLogging?.Value == true) ValheimCuisinePlugin.Log.LogInfo(message);
        }
    }
}
