// Stand-in for the Unity engine's RectTransformUtility: RectTransformUtility, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class RectTransformUtility { }
}

namespace UnityEngine
{
    public static partial class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform field, object position, object pressEventCamera, out Vector2 local) { local = default; return default; }
        public static bool ScreenPointToWorldPointInRectangle(RectTransform parent, Vector2 wanted, Camera camera, out Vector3 world) { world = default; return default; }
    }
}
