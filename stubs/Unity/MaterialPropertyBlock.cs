// Stand-in for the Unity engine's MaterialPropertyBlock: MaterialPropertyBlock, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class MaterialPropertyBlock { }
}

namespace UnityEngine
{
    public partial class MaterialPropertyBlock
    {
        public void Clear() => values.Clear();
        public void SetColor(int nameId, Color value) => SetColor(Shader.NameOfID(nameId), value);
        public void SetTexture(int mainTexId, Texture pattern) => SetTexture(Shader.NameOfID(mainTexId), pattern);
    }
}
