// Stand-in for the Unity engine's UnityEngine.GameObject: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public partial class GameObject
    {
    }
}
