// Stand-in for the Unity engine's Camera: Camera, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Camera : Behaviour { }
}
