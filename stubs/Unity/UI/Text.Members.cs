// Stand-in for the Unity engine's UnityEngine.UI.Text: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.UI
{
    public partial class Text
    {
        public TextGenerationSettings GetGenerationSettings(Vector2 size) => new TextGenerationSettings { fontSize = fontSize, generationExtents = size };
        public float pixelsPerUnit;
    }
}
