// Stand-in for the Unity engine's Mesh geometry lists: vertices, normals, tangents, colours, uv sets and
// sub-mesh triangles are held as given and read back; bounds enclose the vertices. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public sealed partial class Mesh
    {
        private List<Vector4> tangentList = new List<Vector4>();
        private readonly Dictionary<int, List<Vector4>> uvSets = new Dictionary<int, List<Vector4>>();
        private readonly List<int[]> subMeshes = new List<int[]>();

        public Rendering.IndexFormat indexFormat { get; set; }
        public int vertexCount => vertices?.Length ?? 0;
        public int subMeshCount
        {
            get => subMeshes.Count;
            set { while (subMeshes.Count < value) subMeshes.Add(Array.Empty<int>()); if (subMeshes.Count > value) subMeshes.RemoveRange(value, subMeshes.Count - value); }
        }

        public void Clear()
        {
            vertices = Array.Empty<Vector3>(); normals = Array.Empty<Vector3>(); colors = Array.Empty<Color>();
            uv = Array.Empty<Vector2>(); triangles = Array.Empty<int>(); tangentList.Clear(); uvSets.Clear(); subMeshes.Clear();
        }

        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetTangents(List<Vector4> inTangents) => tangentList = new List<Vector4>(inTangents);
        public void SetColors(List<Color32> inColors) => colors = inColors.Select(c => (Color)c).ToArray();
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            uvSets[channel] = uvs.Select(v => new Vector4(v.x, v.y, 0f, 0f)).ToList();
            // Only this Vector2 overload updates uv for channel 0, unlike Unity, where uv always
            // reads channel 0 however it was set.
            if (channel == 0) uv = uvs.ToArray();
        }
        public void SetUVs(int channel, List<Vector4> uvs) => uvSets[channel] = new List<Vector4>(uvs);
        public void SetTriangles(List<int> inTriangles, int indicesStart, int indicesLength, int submesh, bool calculateBounds)
        {
            subMeshCount = Math.Max(subMeshCount, submesh + 1);
            subMeshes[submesh] = inTriangles.Skip(indicesStart).Take(indicesLength).ToArray();
            triangles = subMeshes.SelectMany(t => t).ToArray();
        }
        public void GetColors(List<Color> outColors) { outColors.Clear(); if (colors != null) outColors.AddRange(colors); }
        public void GetColors(List<Color32> outColors) { outColors.Clear(); if (colors != null) foreach (Color c in colors) outColors.Add(c); }
        public void GetNormals(List<Vector3> outNormals) { outNormals.Clear(); if (normals != null) outNormals.AddRange(normals); }
        public void GetTangents(List<Vector4> outTangents) { outTangents.Clear(); outTangents.AddRange(tangentList); }
        /// <summary>
        /// Every tangent becomes (1, 0, 0, 1) in this stub, unlike Unity, which derives tangents
        /// from normals and UVs.
        /// </summary>
        public void RecalculateTangents() => tangentList = Enumerable.Repeat(new Vector4(1f, 0f, 0f, 1f), vertexCount).ToList();
    }
}
