// Stand-in for the Unity engine's AudioSource: AudioSource, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class AudioSource : Behaviour { }
}
