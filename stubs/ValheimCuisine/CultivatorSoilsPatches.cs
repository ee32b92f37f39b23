// Stand-in for the mod ValheimCuisine (BrariTo.ValheimCuisine): its patches of the game. Placing a plant
// that needs a soil is refused elsewhere; the ghost notes whether the soil under it frees the plant from
// its biome; a placed soil piece leaves a marker, and a plain cultivator stroke tills over the markers it
// covers; a new plant records its soil; a plant on a soil that frees it grows in any biome.
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimCuisine
{
    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
    public static class CultivatorSoils_Player_TryPlacePiece_Patch
    {
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

        private static bool Prefix(Player __instance, Piece piece)
        {
            GameObject ghost = Ghost(__instance);
            if (!piece || !ghost) return true;
            string name = piece.gameObject.name;
            if (CultivatorSoils.CanPlantAt(ghost.transform.position, name)) return true;
            string soils = string.Join(" or ", CultivatorSoils.All.Where(s => s.IgnoresBiomeFor(name)).Select(s => s.DisplayName));
            __instance.Message(MessageHud.MessageType.Center, "Needs " + soils);
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    public static class CultivatorSoils_Player_UpdatePlacementGhost_Patch
    {
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

        /// <summary>Whether the soil under the current ghost lets its plant grow in any biome.</summary>
        public static bool GhostIgnoresBiome { get; private set; }

        private static void Postfix(Player __instance)
        {
            GameObject ghost = Ghost(__instance);
            bool free = ghost && CultivatorSoils.BiomeIgnoredAt(ghost.transform.position, Utils.GetPrefabName(ghost));
            if (free != GhostIgnoresBiome) CultivatorSoils.Trace(free ? "The soil here frees this plant from its biome." : "The plant's biome applies here.");
            GhostIgnoresBiome = free;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
    public static class CultivatorSoils_Player_PlacePiece_Patch
    {
        private static void Postfix(Piece piece, Vector3 pos)
        {
            if (!piece) return;
            string name = piece.gameObject.name;
            if (CultivatorSoils.IsVanillaCultivate(name))
            {
                SoilMarker.RemoveCovered(pos, CultivatorSoils.SoilRadius * 0.5f);
                return;
            }
            SoilDefinition soil = CultivatorSoils.GetByPrefabName(name);
            if (soil != null) SoilMarker.Create(soil, pos, CultivatorSoils.SoilRadius);
        }
    }

    /// <summary>A plant planted just now (its owner has no plant time yet) records the soil under it.</summary>
    [HarmonyPatch(typeof(Plant), "Awake")]
    public static class CultivatorSoils_Plant_Awake_Patch
    {
        private static void Prefix(Plant __instance, ref bool __state)
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            __state = view && view.GetZDO() != null && view.IsOwner() && view.GetZDO().GetLong(ZDOVars.s_plantTime, 0L) == 0L;
        }

        private static void Postfix(Plant __instance, bool __state)
        {
            if (!__state) return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return;
            SoilMarker marker = SoilMarker.FindAt(__instance.transform.position);
            if (!marker) return;
            view.GetZDO().Set(CultivatorSoils.KeySoilIndex, marker.SoilIndex, false);
            CultivatorSoils.Trace(Utils.GetPrefabName(__instance.gameObject) + " planted in " + marker.Soil?.DisplayName + ".");
        }
    }

    /// <summary>While a plant's health is checked, a soil that frees it lets every biome count; the biome comes back after.</summary>
    [HarmonyPatch(typeof(Plant), nameof(Plant.UpdateHealth))]
    public static class CultivatorSoils_Plant_UpdateHealth_Patch
    {
        private static readonly Heightmap.Biome AnyBiome = Enum.GetValues(typeof(Heightmap.Biome)).Cast<Heightmap.Biome>().Aggregate((a, b) => a | b);

        private static void Prefix(Plant __instance, out Heightmap.Biome __state)
        {
            __state = __instance.m_biome;
            SoilDefinition soil = CultivatorSoils.GetSoilOf(__instance);
            if (soil != null && soil.IgnoresBiomeFor(Utils.GetPrefabName(__instance.gameObject))) __instance.m_biome = AnyBiome;
        }

        private static void Finalizer(Plant __instance, Heightmap.Biome __state) => __instance.m_biome = __state;
    }
}
