// Stand-in for the game's Talker: Talker, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Talker : MonoBehaviour { }

public partial class Talker
{
}

public partial class Talker
{
    public enum Type { Whisper, Normal, Shout, Ping }
}
