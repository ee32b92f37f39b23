// Stand-in for the game's ZSyncAnimation: ZSyncAnimation, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZSyncAnimation : MonoBehaviour { }

public partial class ZSyncAnimation
{
    public bool HasParameter(string p0, object trigger) {  return default; }
    public void SetBool(string aiming, bool p1) {  }
    public void SetTrigger(string p0) {  }
}
