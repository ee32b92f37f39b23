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
        /// <summary>Fills the block with what was last set on this renderer (nothing, if none was).</summary>
        public void GetPropertyBlock(MaterialPropertyBlock block, int slot = default) => block?.CopyFrom(propertyBlock);
        public void GetSharedMaterials(List<Material> mats) {  }
        public bool isVisible;
        /// <summary>Keeps a copy of the block's values for drawing; null takes them all away.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock block, int slot = default)
        {
            propertyBlock = block == null ? null : new MaterialPropertyBlock();
            propertyBlock?.CopyFrom(block);
        }
        private MaterialPropertyBlock propertyBlock;
        public Material sharedMaterial;
        public Material[] sharedMaterials = new Material[0];
    }
}
