// Stand-in for the Unity engine's UnityEngine.Material: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public partial class Material
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>(StringComparer.Ordinal);
        private readonly HashSet<string> enabledKeywords = new HashSet<string>(StringComparer.Ordinal);

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void EnableKeyword(string keyword) => enabledKeywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => enabledKeywords.Contains(keyword);
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : (name == "_Color" ? Color.white : Color.clear);
        public Color GetColor(int nameId) => GetColor(Shader.NameOfID(nameId));
        /// <summary>The stand-in's shaders have a colour, an emission colour and a main texture.</summary>
        public bool HasProperty(string name) => name == "_Color" || name == "_EmissionColor" || name == "_MainTex" || colors.ContainsKey(name);
        public bool HasProperty(int nameId) => HasProperty(Shader.NameOfID(nameId));
        public void SetColor(string name, Color value) => colors[name] = value;
        public void SetColor(int nameId, Color value) => SetColor(Shader.NameOfID(nameId), value);
        public int renderQueue;
        /// <summary>
        /// SetFloat and SetInt discard their arguments, unlike Unity, which stores the value on the
        /// material.
        /// </summary>
        public void SetFloat(string p0, float p1) {  }
        public void SetInt(string p0, int p1) {  }
        public Shader shader;
    }
}
