// Stand-in for the Unity engine's LineRenderer: LineRenderer, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class LineRenderer : Renderer { }
}

namespace UnityEngine
{
    public partial class LineRenderer
    {
        public Color endColor;
        public int numCapVertices;
        public int positionCount;
        public bool receiveShadows;
        public void SetPositions(Vector3[] points) {  }
        public object shadowCastingMode;
        public Color startColor;
        public bool useWorldSpace;
        public float widthMultiplier;
    }
}
