// Stand-in for the Unity engine's UnityEngine.Mesh: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public partial class Mesh
    {
        public Bounds bounds;
        public Color[] colors;
        public bool isReadable;
        public Vector3[] normals;
        public void RecalculateBounds() {  }
        public void RecalculateNormals() {  }
        public void SetColors(List<Color> outColors) {  }
        public void SetTriangles(List<int> outTris, int p1) {  }
        public void SetVertices(List<Vector3> outVerts) {  }
        public int[] triangles;
        public Vector2[] uv;
        public Vector3[] vertices;
    }
}
