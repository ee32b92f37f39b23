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
        public UnityEngine.AnimatorCullingMode cullingMode;
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        public RuntimeAnimatorController runtimeAnimatorController;
        public void SetBool(string name, bool v) {  }
        public void SetTrigger(string name) {  }
    }
}

namespace UnityEngine
{
    public partial class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }
}

namespace UnityEngine
{
    public partial class RuntimeAnimatorController : Object
    {
    }
}
