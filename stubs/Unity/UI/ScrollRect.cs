// Stand-in for the Unity engine's UnityEngine.UI.ScrollRect: ScrollRect, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.UI
{
    public partial class ScrollRect : UnityEngine.EventSystems.UIBehaviour { }
}

namespace UnityEngine.UI
{
    public partial class ScrollRect
    {
        public RectTransform content;
        public bool inertia;
        public float scrollSensitivity;
        public void StopMovement() {  }
        public float verticalNormalizedPosition;
        public RectTransform viewport;
    }
}
