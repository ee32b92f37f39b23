/*
 * Scales smoke and the fire's need for open space from two settings. SmokeSize shrinks or grows
 * smoke objects and balls, and at zero it suppresses spawning, blocking and smoke entirely.
 * FireNeedsOpenSpace scales the spawner's test radius and replaces the fireplace cover check with
 * a shorter upward ray that can ignore open pieces. Each object's first-seen size is remembered in
 * weak tables, so repeated scaling always starts from the game's value.
 */
namespace MidgardPlus.Patches
{
    using System.Runtime.CompilerServices;
    using HarmonyLib;
    using UnityEngine;

    [HarmonyPatch]
    internal static class FireSpacePatches
    {
        private static readonly AccessTools.FieldRef<Fireplace, bool> Blocked =
            SafeAccess.FieldRef<Fireplace, bool>("m_blocked");

        private static readonly AccessTools.FieldRef<SmokeRenderer, float> BallSize =
            SafeAccess.FieldRef<SmokeRenderer, float>("m_smokeBallSize");

        /// <summary>
        /// First-seen radius per spawner; the weak table lets entries go with their objects and
        /// keeps scaling from compounding.
        /// </summary>
        private static readonly ConditionalWeakTable<SmokeSpawner, Original> SpawnerRadius =
            new ConditionalWeakTable<SmokeSpawner, Original>();

        private static readonly ConditionalWeakTable<SmokeRenderer, Original> RendererSize =
            new ConditionalWeakTable<SmokeRenderer, Original>();

        /// <summary>
        /// Shared raycast buffer, so at most 32 hits are examined per ray.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];

        /// <summary>
        /// Computed once, on the first custom cover check.
        /// </summary>
        private static int s_solidMask;

        // Clamped between no smoke and twice the normal size.
        private static float SmokeScale() => Mathf.Clamp(Plugin.SmokeSize?.Value ?? 1f, 0f, 2f);
        /// <summary>
        /// A setting at or below 0.001 counts as no smoke.
        /// </summary>
        internal static bool NoSmoke => SmokeScale() <= 0.001f;

        /// <summary>
        /// With no smoke, spawning is skipped.
        /// </summary>
        [HarmonyPatch(typeof(SmokeSpawner), nameof(SmokeSpawner.Spawn))]
        [HarmonyPrefix]
        private static bool NoPuff() => !NoSmoke;

        [HarmonyPatch(typeof(SmokeSpawner), nameof(SmokeSpawner.IsBlocked))]
        [HarmonyPostfix]
        private static void NeverChoked(ref bool __result)
        {
            // With no smoke, the smoke never reports the fire as choked.
            if (__result && NoSmoke)
            {
                __result = false;
            }
        }

        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.CheckUnderTerrain))]
        [HarmonyPrefix]
        private static bool ScaleOpenSpace(Fireplace __instance)
        {
            // Clamped to 0..1; a missing setting counts as 1.
            float scale = Mathf.Clamp01(Plugin.FireNeedsOpenSpace?.Value ?? 1f);

            SmokeSpawner? spawner = __instance.m_smokeSpawner;
            if (spawner != null)
            {
                // Example: an original radius of 2 at scale 0.5 gives 1, and later calls still
                // start from 2.
                Original size = SpawnerRadius.GetValue(spawner, static s => new Original { Value = s.m_testRadius });
                spawner.m_testRadius = size.Value * scale;
            }

            // At full scale the game's own check runs, with the radius restored.
            if (scale >= 0.999f || Blocked is null)
            {
                return true;
            }

            // The blocked flag is reset before the custom check, and returning false skips the
            // game's check.
            Blocked(__instance) = false;
            if (scale <= 0f || __instance.m_disableCoverCheck)
            {
                // At scale 0, or with cover checking disabled, the fire is never blocked.
                return false;
            }

            Vector3 position = __instance.transform.position;
            if (Heightmap.GetHeight(position, out float terrain) && terrain > position.y + __instance.m_checkTerrainOffset)
            {
                // A fire below the terrain surface plus its offset is blocked.
                Blocked(__instance) = true;
                return false;
            }

            if (s_solidMask == 0)
            {
                s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            }

            // One short ray up from the cover check point, then the smoke spawner's own test.
            if (HasSolidCover(position + (Vector3.up * __instance.m_coverCheckOffset), 0.5f * scale))
            {
                Blocked(__instance) = true;
            }
            else if (spawner != null && spawner.IsBlocked())
            {
                Blocked(__instance) = true;
            }

            return false;
        }

        private static bool HasSolidCover(Vector3 origin, float distance)
        {
            // The ray length shrinks with scale: at 0.4 it reaches 0.2 units.
            int found = Physics.RaycastNonAlloc(origin, Vector3.up, Hits, distance, s_solidMask);
            for (int i = 0; i < found; i++)
            {
                Collider? hit = Hits[i].collider;
                // The first hit that is not excused returns blocked; open pieces are excused only
                // when SmokePassesOpenPieces is on.
                if (hit == null || Plugin.SmokePassesOpenPieces is null || !Plugin.SmokePassesOpenPieces.Value || !OpenPiece(hit))
                {
                    return hit != null;
                }
            }

            return false;
        }

        // Pieces open enough for smoke to pass through.
        private static bool OpenPiece(Collider collider)
        {
            Piece? piece = collider.GetComponentInParent<Piece>();
            if (piece == null)
            {
                return false;
            }

            // Case-insensitive substring match on the prefab name.
            string prefab = Utils.GetPrefabName(piece.gameObject).ToLowerInvariant();
            return prefab.Contains("cage") || prefab.Contains("iron_gate") || prefab.Contains("iron_grate")
                || prefab.Contains("wood_ladder") || prefab.Contains("wood_stair") || prefab.Contains("darkwood_divider");
        }

        [HarmonyPatch(typeof(Smoke), nameof(Smoke.Awake))]
        [HarmonyPostfix]
        private static void ScaleSmoke(Smoke __instance)
        {
            float scale = SmokeScale();
            if (Mathf.Approximately(scale, 1f))
            {
                return;
            }

            // At zero the smoke is removed outright.
            if (scale <= 0.001f)
            {
                // At zero scale the smoke object is destroyed outright.
                Object.Destroy(__instance.gameObject);
                return;
            }

            // Applied once on Awake, so existing smoke keeps its size if the setting changes
            // later.
            __instance.transform.localScale *= scale;
        }

        [HarmonyPatch(typeof(SmokeRenderer), "LateUpdate")]
        [HarmonyPrefix]
        private static void ScaleSmokeBalls(SmokeRenderer __instance)
        {
            if (BallSize is null)
            {
                return;
            }

            // Set every LateUpdate from the remembered original size, so ball size follows setting
            // changes without compounding.
            Original size = RendererSize.GetValue(__instance, static r => new Original { Value = BallSize(r) });
            BallSize(__instance) = size.Value * SmokeScale();
        }

        private sealed class Original
        {
            public float Value;
        }
    }
}
