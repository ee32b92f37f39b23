// Stand-in for the Unity engine's UnityEngine.Events: UnityAction delegates and UnityEvent, a list of
// runtime listeners that Invoke calls in the order they were added (no serialised listeners).
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract partial class UnityEventBase
    {
        public abstract void RemoveAllListeners();
        /// <summary>Stand-in: the number of listeners added at run time.</summary>
        public abstract int ListenerCount { get; }
    }

    public partial class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { if (call != null) listeners.Add(call); }
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public override void RemoveAllListeners() => listeners.Clear();
        public override int ListenerCount => listeners.Count;
        public void Invoke() { foreach (UnityAction call in listeners.ToArray()) call(); }
    }

    public partial class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { if (call != null) listeners.Add(call); }
        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);
        public override void RemoveAllListeners() => listeners.Clear();
        public override int ListenerCount => listeners.Count;
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in listeners.ToArray()) call(arg0); }
    }
}
