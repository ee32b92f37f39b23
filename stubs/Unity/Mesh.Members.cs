// Stand-in for the Unity engine's UnityEngine.Mesh: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public partial class Mesh
    {
        public Bounds bounds;
        public Color[] colors = new Color[0];
        public bool isReadable;
        public Vector3[] normals = new Vector3[0];
        public void RecalculateBounds() { if (vertices == null || vertices.Length == 0) { bounds = default; return; } Bounds b = new Bounds(vertices[0], Vector3.zero); foreach (Vector3 v in vertices) b.Encapsulate(v); bounds = b; }
        /// <summary>
        /// Leaves normals unchanged in this stub, unlike Unity, which computes them from the
        /// triangles.
        /// </summary>
        public void RecalculateNormals() {  }
        public void SetColors(List<Color> outColors) { colors = outColors.ToArray(); }
        public void SetTriangles(List<int> outTris, int p1) => SetTriangles(outTris, 0, outTris.Count, p1, true);
        public void SetVertices(List<Vector3> outVerts) { vertices = outVerts.ToArray(); }
        public int[] triangles = new int[0];
        public Vector2[] uv = new Vector2[0];
        public Vector3[] vertices = new Vector3[0];
    }
}
