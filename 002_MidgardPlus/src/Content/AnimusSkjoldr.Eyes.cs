using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class AnimusSkjoldr
    {
        /// <summary>
        /// The eye spots of a shield's mesh, from its vertices and texture coordinates: the vertices the
        /// model maps into <see cref="EyeUv"/>, gathered into blobs of points lying within
        /// <see cref="MostReach"/> of the mesh's size of one another. Each blob gives its centre (xyz) and
        /// its radius (w), left to right. Null when no vertex is mapped there.
        /// </summary>
        private static Vector4[] Split(Vector3[] vertices, Vector2[] uv, float magnitude)
        {
            if (vertices == null || uv == null || uv.Length != vertices.Length)
            {
                return null;
            }
            float reach = MostReach * magnitude;
            var blobs = new List<List<Vector3>>();
            for (int i = 0; i < vertices.Length; i++)
            {
                if (!EyeUv.Contains(uv[i]))
                {
                    continue;
                }
                // A point near two blobs joins them into one.
                List<Vector3> home = null;
                for (int b = blobs.Count - 1; b >= 0; b--)
                {
                    if (!blobs[b].Exists(p => (p - vertices[i]).sqrMagnitude <= reach * reach))
                    {
                        continue;
                    }
                    if (home == null)
                    {
                        home = blobs[b];
                        continue;
                    }
                    home.AddRange(blobs[b]);
                    blobs.RemoveAt(b);
                }
                if (home == null)
                {
                    home = new List<Vector3>();
                    blobs.Add(home);
                }
                home.Add(vertices[i]);
            }
            if (blobs.Count == 0)
            {
                return null;
            }
            var eyes = new List<Vector4>();
            foreach (List<Vector3> blob in blobs)
            {
                Vector3 centre = Vector3.zero;
                foreach (Vector3 p in blob) centre += p;
                centre /= blob.Count;
                float radius = 0f;
                foreach (Vector3 p in blob) radius = Mathf.Max(radius, (p - centre).magnitude);
                eyes.Add(new Vector4(centre.x, centre.y, centre.z, radius));
            }
            eyes.Sort((a, b) => a.x.CompareTo(b.x));
            return eyes.ToArray();
        }
    }
}
