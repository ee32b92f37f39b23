// Stand-in for the Unity engine's Physics queries: with no simulation, an overlap finds the enabled colliders of the
// masked layers whose object stands within reach; a ray meets the colliders' boxes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class Physics
    {
        /// <summary>
        /// Only the distance to each collider's transform position is measured, not the collider's
        /// shape, and callers' trigger-query argument is ignored; Unity tests each collider's
        /// volume and honours that argument.
        /// </summary>
        private static IEnumerable<Collider> Within(Vector3 at, float radius, int mask) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0
                && Vector3.Distance(c.transform.position, at) <= radius);

        public static List<Collider> OverlapSphere(Vector3 at, float radius, int mask, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal) =>
            Within(at, radius, mask).ToList();

        public static int OverlapSphereNonAlloc(Vector3 at, float radius, Collider[] hits, int mask, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (Collider c in Within(at, radius, mask))
            {
                if (n >= hits.Length) break;
                hits[n++] = c;
            }
            return n;
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 extents, Collider[] hits, Quaternion rotation, int mask, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (n >= hits.Length) break;
                if (!c.enabled || (mask & (1 << c.gameObject.layer)) == 0) continue;
                // The box meets the collider's own box (a point for a collider with no size).
                Bounds b = c.bounds;
                Vector3 d = b.center - center, e = b.extents;
                if (Mathf.Abs(d.x) <= extents.x + e.x && Mathf.Abs(d.y) <= extents.y + e.y && Mathf.Abs(d.z) <= extents.z + e.z) hits[n++] = c;
            }
            return n;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int mask, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal) =>
            Object.FindObjectsOfType<Collider>().Any(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0
                && DistanceToSegment(c.transform.position, start, end) <= radius);

        /// <summary>
        /// Empty here; Unity stops the two colliders from colliding with each other, or lets them
        /// collide again when ignore is false.
        /// </summary>
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int mask) => Raycast(origin, direction, out _, maxDistance, mask);

        /// <summary>
        /// The nearest enabled collider of the masked layers whose box the ray enters within reach; a collider with
        /// no size, or one whose box holds the ray's start, is not met.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int mask = ~0)
        {
            hit = default;
            if (direction.sqrMagnitude < 1e-12f) return false;
            Vector3 dir = direction.normalized;
            float best = maxDistance;
            Collider found = null;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (mask & (1 << c.gameObject.layer)) == 0) continue;
                Bounds b = c.bounds;
                if (b.size == Vector3.zero || b.Contains(origin)) continue;
                if (Enters(origin, dir, b, out float distance) && distance <= best) { best = distance; found = c; }
            }
            if (found == null) return false;
            hit = new RaycastHit { point = origin + dir * best, distance = best, collider = found };
            return true;
        }

        /// <summary>Where a ray from outside a box first meets it (the slab test).</summary>
        private static bool Enters(Vector3 origin, Vector3 dir, Bounds b, out float distance)
        {
            float near = 0f, far = float.MaxValue;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = origin[axis], d = dir[axis], min = b.min[axis], max = b.max[axis];
                if (Mathf.Abs(d) < 1e-9f)
                {
                    if (o < min || o > max) { distance = 0f; return false; }
                    continue;
                }
                float t1 = (min - o) / d, t2 = (max - o) / d;
                if (t1 > t2) (t1, t2) = (t2, t1);
                near = Mathf.Max(near, t1);
                far = Mathf.Min(far, t2);
                if (near > far) { distance = 0f; return false; }
            }
            distance = near;
            return true;
        }

        /// <summary>
        /// Gives at most the nearest hit, where Unity returns every collider the ray passes
        /// through.
        /// </summary>
        public static List<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int mask) =>
            Raycast(origin, direction, out RaycastHit hit, maxDistance, mask) ? new List<RaycastHit> { hit } : new List<RaycastHit>();

        /// <summary>
        /// Fills at most one slot, unlike Unity, which stores as many hits as the array holds.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] hits, float maxDistance, int mask)
        {
            if (hits.Length == 0 || !Raycast(origin, direction, out RaycastHit hit, maxDistance, mask)) return 0;
            hits[0] = hit;
            return 1;
        }

        private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude < 1e-8f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector3.Distance(p, a + ab * t);
        }
    }
}
