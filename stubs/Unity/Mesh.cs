// Stand-in for the Unity engine's meshes: Mesh, MeshFilter, Renderer, MeshRenderer, SkinnedMeshRenderer, LODGroup.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Mesh : Object
    {
    }
}
