// Stand-in for the mod ValheimCuisine (BrariTo.ValheimCuisine), as far as 001_Groundwork reaches it:
// its cultivator soils (six soil pieces on the Cultivator, each with a cost in its config), the soil
// markers they leave (networked objects whose ZDO holds VC_SoilIndex, VC_SoilRadius and VC_SoilTime),
// the planting rules that read them, and the overlay discs drawn over them. The plugin binds its
// settings, makes its prefabs and patches the game under its own Harmony id.
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimCuisine
{
    [BepInPlugin(Guid, "ValheimCuisine", "1.0.0")]
    public sealed class ValheimCuisinePlugin : BaseUnityPlugin
    {
        public const string Guid = "BrariTo.ValheimCuisine";
        internal static ManualLogSource Log;
        private Harmony harmony;

        private void Awake()
        {
            Log = Logger;
            CultivatorSoils.Bind(Config);
            SoilTextures.Bind(Config);
            harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(ValheimCuisinePlugin).Assembly);
        }

        private void OnDestroy() => harmony?.UnpatchSelf();
    }

    /// <summary>The marker prefab joins the scene's prefabs before the scene registers them.</summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class CultivatorSoils_ZNetScene_Awake_Patch
    {
        private static void Prefix(ZNetScene __instance)
        {
            GameObject marker = SoilPrefabs.Marker;
            if (!__instance.m_prefabs.Contains(marker)) __instance.m_prefabs.Add(marker);
        }
    }

    /// <summary>The soil pieces join the Cultivator's table once the item database holds the Cultivator.</summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class CultivatorSoils_ObjectDB_Awake_Patch
    {
        private static void Postfix(ObjectDB __instance) => SoilPrefabs.AddPieces(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    internal static class CultivatorSoils_ObjectDB_CopyOtherDB_Patch
    {
        private static void Postfix(ObjectDB __instance) => SoilPrefabs.AddPieces(__instance);
    }

    /// <summary>The prefabs: one soil piece per definition (a cultivating stroke of the soil radius) and the marker.</summary>
    internal static class SoilPrefabs
    {
        private static GameObject root, marker;

        private static GameObject Root
        {
            get
            {
                if (root) return root;
                root = new GameObject("_ValheimCuisinePrefabs");
                root.SetActive(false);
                Object.DontDestroyOnLoad(root);
                return root;
            }
        }

        internal static GameObject Marker
        {
            get
            {
                if (marker) return marker;
                marker = new GameObject(CultivatorSoils.MarkerPrefabName);
                marker.transform.SetParent(Root.transform, false);
                marker.AddComponent<ZNetView>().m_persistent = true;
                marker.AddComponent<SoilMarker>();
                return marker;
            }
        }

        internal static void AddPieces(ObjectDB db)
        {
            GameObject tool = db.GetItemPrefab("Cultivator");
            PieceTable table = tool ? tool.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
            if (!table) return;
            foreach (SoilDefinition soil in CultivatorSoils.All)
            {
                if (!soil.Piece)
                {
                    GameObject go = new GameObject(soil.PrefabName);
                    go.transform.SetParent(Root.transform, false);
                    soil.Piece = go.AddComponent<Piece>();
                    soil.Piece.m_name = soil.DisplayName;
                    TerrainOp op = go.AddComponent<TerrainOp>();
                    op.m_settings.m_paintCleared = true;
                    op.m_settings.m_paintType = TerrainModifier.PaintType.Cultivate;
                }
                if (!table.m_pieces.Contains(soil.Piece.gameObject)) table.m_pieces.Add(soil.Piece.gameObject);
            }
            CultivatorSoils.RefreshPieceData(false);
        }
    }
}
