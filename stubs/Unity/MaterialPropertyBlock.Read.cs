// Stand-in for the Unity engine's MaterialPropertyBlock: reading back what was set on it (a colour, a texture), and
// whether it holds anything.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class MaterialPropertyBlock
    {
        public bool isEmpty => values.Count == 0;
        public Color GetColor(int nameId) => values.TryGetValue(Shader.NameOfID(nameId), out object v) && v is Color c ? c : Color.clear;
        public Texture GetTexture(int nameId) => values.TryGetValue(Shader.NameOfID(nameId), out object v) ? v as Texture : null;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            values.Clear();
            if (other == null) return;
            foreach (KeyValuePair<string, object> pair in other.values) values[pair.Key] = pair.Value;
        }
    }
}
