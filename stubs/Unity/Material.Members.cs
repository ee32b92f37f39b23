// Stand-in for the Unity engine's UnityEngine.Material: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public partial class Material
    {
        public Color color;
        public void EnableKeyword(string p0) {  }
        public Color GetColor(int colorId) {  return default; }
        public bool HasProperty(string colour) {  return default; }
        public int renderQueue;
        public void SetColor(string colour, Color black) {  }
        public void SetFloat(string p0, float p1) {  }
        public void SetInt(string p0, int p1) {  }
        public Shader shader;
    }
}
