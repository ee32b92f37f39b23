// Stand-in for the Unity engine's AnimatorControllerParameterType: AnimatorControllerParameterType, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
}
