// Stand-in for the Unity engine's UnityEngine.UI.AspectRatioFitter: AspectRatioFitter, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.UI
{
    public partial class AspectRatioFitter : UnityEngine.EventSystems.UIBehaviour { }
}

namespace UnityEngine.UI
{
    public partial class AspectRatioFitter
    {
        public object aspectMode;
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        public float aspectRatio;
    }
}
