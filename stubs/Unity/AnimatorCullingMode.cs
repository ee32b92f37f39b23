// Stand-in for the Unity engine's AnimatorCullingMode: AnimatorCullingMode, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
}
