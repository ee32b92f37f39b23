using System;
using System.Collections.Generic;

namespace MidgardPlus.Api
{
    /// <summary>
    /// The add-on API: other mods subscribe to the events of <see cref="PowerApi"/>. What the mod raises is
    /// queued and handed to them once a frame, from the plugin's tick, so an add-on never runs inside the
    /// game's own hit or attack code.
    /// </summary>
    public static class MidgardApi
    {
        private static readonly Queue<Action> Pending = new Queue<Action>();

        /// <summary>Whether any add-on listens; the mod skips building events nobody hears.</summary>
        public static bool Active => PowerApi.HasListeners;

        internal static void Post(Action deliver)
        {
            lock (Pending) Pending.Enqueue(deliver);
        }

        /// <summary>Delivers the queued events, each on its own: an add-on that throws is logged, the rest still hear.</summary>
        public static void Pump()
        {
            while (true)
            {
                Action next;
                lock (Pending)
                {
                    if (Pending.Count == 0) return;
                    next = Pending.Dequeue();
                }
                try
                {
                    next();
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning("An add-on failed on a MidgardPlus event: " + ex.Message);
                }
            }
        }
    }
}
