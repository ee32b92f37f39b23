// Stand-in for the Unity engine's AudioClip: AudioClip, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class AudioClip : Object { }
}
