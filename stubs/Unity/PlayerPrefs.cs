// Stand-in for the Unity engine's PlayerPrefs: PlayerPrefs, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class PlayerPrefs { }
}

namespace UnityEngine
{
    public static partial class PlayerPrefs
    {
        public static int GetInt(string remembered, int p1) {  return default; }
        public static void SetInt(string remembered, int p1) {  }
    }
}
