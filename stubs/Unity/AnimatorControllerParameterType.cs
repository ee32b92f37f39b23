// Stand-in for the Unity engine's AnimatorControllerParameterType: AnimatorControllerParameterType, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { }
}
