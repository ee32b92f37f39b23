// Stand-in for the Unity engine's AnimationCurve: keys of (time, value), evaluated by straight lines
// between them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public partial class AnimationCurve
    {
        private readonly List<Keyframe> keys = new List<Keyframe>();
        public AnimationCurve(params Keyframe[] keys) { this.keys.AddRange(keys.OrderBy(k => k.time)); }
        public int length => keys.Count;
        public float Evaluate(float time)
        {
            if (keys.Count == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Count; i++)
                if (time <= keys[i].time)
                {
                    Keyframe a = keys[i - 1], b = keys[i];
                    return Mathf.Lerp(a.value, b.value, (time - a.time) / (b.time - a.time));
                }
            return keys[keys.Count - 1].value;
        }
    }
}
