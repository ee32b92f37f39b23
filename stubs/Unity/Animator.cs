// Stand-in for the Unity engine's Animator: Animator, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Animator : Behaviour { }
}

namespace UnityEngine
{
    public partial class Animator
    {
        public bool applyRootMotion;
        public object cullingMode;
        public object parameters;
        public object runtimeAnimatorController;
        public void SetBool(string name, bool v) {  }
        public void SetTrigger(string name) {  }
    }
}
