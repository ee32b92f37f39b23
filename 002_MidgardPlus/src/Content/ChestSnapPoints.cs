using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Content;

/// <summary>
/// The corners of a chest get snap points.
///
/// Which points a chest gets is worked out rather than hard-coded: the eight corners of the extent of the chest's
/// solid box colliders, or of its meshes when it has none. A chest that already has snap points as direct children
/// is left as it is. The points this adds are marked so they can be taken off again when the feature is switched off.
/// </summary>
internal static class ChestSnapPoints {
    /// <summary>
    /// The game's tag for snap points; it is also used to find a chest that already has them.
    /// </summary>
    private const string Tag = "snappoint";

    /// <summary>The chest prefabs that get the corners.</summary>
    private static readonly string[] Chests = {
        "piece_chest_wood",
        "piece_chest",
        "piece_chest_private",
        "piece_chest_blackmetal",
        "piece_chest_barrel",
        "MP_ChestReinforced",
    };

    private static bool _applied;
    private static bool _known;

    /// <summary>
    /// Adds or removes the corner snap points to match the setting. Does nothing when the setting has not changed
    /// since the last call.
    /// </summary>
    internal static void Apply() {
        bool want = Plugin.ChestSnapPointsEnabled != null && Plugin.ChestSnapPointsEnabled.Value;
        // The first call always applies; after that only a change of setting does anything.
        if (_known && want == _applied) { return; }
        _known = true;
        _applied = want;

        if (!want) {
            int taken = Remove();
            Plugin.Log.LogInfo("Chest snap points are off, so chests place the way the game has always placed them"
                + (taken > 0 ? " (" + taken + " taken off again)" : "") + ".");
            return;
        }

        List<string> gave = new(), absent = new(), broken = new();
        foreach (string chest in Chests) {
            GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(chest);
            if (prefab == null) { absent.Add(chest); continue; }
            int added = Add(prefab);
            // Zero added means the chest already had snap points or its size could not be read;
            // both are reported together.
            if (added > 0) { gave.Add(chest + " (" + added + ")"); } else { broken.Add(chest); }
        }
        if (gave.Count > 0) { Plugin.Log.LogInfo("Gave chests snap points: " + string.Join(", ", gave) + "."); }
        if (broken.Count > 0) { Plugin.Log.LogInfo("Left without new snap points, they already had some or their size could not be read: " + string.Join(", ", broken) + "."); }
        if (absent.Count > 0) { Plugin.Log.LogInfo("Not in this game, so no snap points for them: " + string.Join(", ", absent) + "."); }
    }

    /// <summary>Takes this mod's own points back off, in case the feature was switched off after being applied.</summary>
    /// <returns>How many were removed.</returns>
    private static int Remove() {
        int taken = 0;
        foreach (string name in Chests) {
            GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
            // Only points marked with the chest owner are taken off, so snap points the game gave
            // are left alone.
            if (prefab != null) { taken += AddedSnapPoint.Strip(prefab, AddedSnapPoint.Chest); }
        }
        return taken;
    }

    /// <summary>Gives a chest prefab eight corner snap points, once only.</summary>
    /// <returns>How many were added.</returns>
    private static int Add(GameObject prefab) {
        Transform root = prefab.transform;
        for (int i = 0; i < root.childCount; i++) {
            // Only direct children are checked, so snap points deeper down do not stop corners
            // being added.
            if (root.GetChild(i).CompareTag(Tag)) { return 0; }
        }

        if (!Extent(prefab, out Vector3 min, out Vector3 max)) { return 0; }

        float[] xs = { min.x, max.x };
        float[] ys = { min.y, max.y };
        float[] zs = { min.z, max.z };

        int added = 0;
        foreach (float x in xs) {
            foreach (float y in ys) {
                foreach (float z in zs) {
                    // Named by side, for example Corner_TopLeftFront at max y, min x, max z.
                    GameObject corner = new GameObject("Corner_" + (y == min.y ? "Bottom" : "Top")
                        + (x == min.x ? "Left" : "Right") + (z == min.z ? "Back" : "Front")) {
                        tag = Tag,
                    };
                    corner.AddComponent<AddedSnapPoint>().Owner = AddedSnapPoint.Chest;
                    corner.transform.SetParent(root, false);
                    corner.transform.localPosition = new Vector3(x, y, z);
                    added++;
                }
            }
        }
        return added;
    }

    /// <summary>
    /// The extent of a chest's solid geometry, in the frame of the chest itself.
    ///
    /// Box colliders are used where the piece has any that are not triggers; otherwise the meshes are.
    /// </summary>
    private static bool Extent(GameObject prefab, out Vector3 min, out Vector3 max) {
        min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        Transform root = prefab.transform;

        bool taken = false;
        foreach (BoxCollider box in prefab.GetComponentsInChildren<BoxCollider>(true)) {
            // Trigger boxes are skipped, since they are not solid and would stretch the extent.
            if (box.isTrigger) { continue; }
            Vector3 half = box.size * 0.5f;
            Take(root, box.transform, box.center, half, ref min, ref max);
            taken = true;
        }
        if (!taken) {
            foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true)) {
                if (filter.sharedMesh == null) { continue; }
                Bounds b = filter.sharedMesh.bounds;
                Take(root, filter.transform, b.center, b.extents, ref min, ref max);
                taken = true;
            }
        }
        // A near-empty extent is refused: a diagonal under 0.1 units gives sqrMagnitude at or
        // below 0.01.
        return taken && (max - min).sqrMagnitude > 0.01f;
    }

    /// <summary>All eight corners of a box, carried into the prefab's frame and taken into the extent.</summary>
    private static void Take(Transform root, Transform part, Vector3 center, Vector3 half,
        ref Vector3 min, ref Vector3 max) {
        for (int i = 0; i < 8; i++) {
            Vector3 local = center + new Vector3(
                (i & 1) == 0 ? -half.x : half.x,
                (i & 2) == 0 ? -half.y : half.y,
                (i & 4) == 0 ? -half.z : half.z);
            // Goes through world space so rotation and scale on child parts are taken into
            // account; the result is in the chest's own frame.
            Vector3 point = root.InverseTransformPoint(part.TransformPoint(local));
            min = Vector3.Min(min, point);
            max = Vector3.Max(max, point);
        }
    }
}
