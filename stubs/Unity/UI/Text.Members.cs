// Stand-in for the Unity engine's UnityEngine.UI.Text: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.UI
{
    public partial class Text
    {
        public object GetGenerationSettings(Vector2 size) {  return default; }
        public float pixelsPerUnit;
    }
}
