// Stand-in for the game's ZSyncAnimation: ZSyncAnimation, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZSyncAnimation : MonoBehaviour { }

public partial class ZSyncAnimation
{
    public bool HasParameter(string p0, object trigger) => AnimatorHas(p0, trigger);
    public void SetBool(string aiming, bool p1) { if (HasParameter(aiming, AnimatorControllerParameterType.Bool)) (m_bools ??= new Dictionary<string, bool>())[aiming] = p1; }
    public void SetTrigger(string p0) {  }
}
