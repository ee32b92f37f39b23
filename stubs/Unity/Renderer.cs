// Stand-in for the Unity engine's Renderer: Renderer, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Renderer : Component { }
}

namespace UnityEngine
{
    public partial class Renderer
    {
        public Bounds bounds;
        public bool enabled;
        public bool forceRenderingOff;
        public void GetPropertyBlock(MaterialPropertyBlock block, int slot = default) {  }
        public void GetSharedMaterials(List<Material> mats) {  }
        public bool isVisible;
        public void SetPropertyBlock(MaterialPropertyBlock block, int slot = default) {  }
        public Material sharedMaterial;
        public Material[] sharedMaterials = new Material[0];
    }
}
