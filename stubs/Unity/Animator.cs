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
        private readonly Dictionary<string, bool> values = new Dictionary<string, bool>();
        public void SetBool(string name, bool v) => values[name] = v;
        /// <summary>A trigger stays set until a transition (here: ResetTrigger) uses it; GetBool reads it.</summary>
        public void SetTrigger(string name) => values[name] = true;
        public void ResetTrigger(string name) => values[name] = false;
        public bool GetBool(string name) => values.TryGetValue(name, out bool v) && v;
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
