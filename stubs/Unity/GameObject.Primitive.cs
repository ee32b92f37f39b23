// Stand-in for the Unity engine's GameObject.CreatePrimitive: an object of the primitive's name with a mesh
// filter holding the engine's mesh of that name (an empty mesh: nothing is drawn) and a mesh renderer.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class GameObject
    {
        private static readonly Dictionary<PrimitiveType, Mesh> primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            if (!primitiveMeshes.TryGetValue(type, out Mesh mesh)) primitiveMeshes[type] = mesh = new Mesh { name = type.ToString() };
            GameObject made = new GameObject(type.ToString());
            made.AddComponent<MeshFilter>().sharedMesh = mesh;
            made.AddComponent<MeshRenderer>();
            return made;
        }
    }
}
