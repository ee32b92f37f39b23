using System;
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The mod's supporters, credited by name in the panel ("Hall of Mead"), and a host for coroutines
    /// that outlive a scene. The names are not shipped with the part and nothing in this build fetches
    /// them, so the list stays empty and the panel says it is loading.
    /// </summary>
    internal static partial class Supporters
    {
        internal static Synced<bool> Names;
        public static List<Supporter> All = new List<Supporter>();
        internal sealed class Supporter { public string Name; }

        /// <summary>"Supporter names" is on.</summary>
        public static bool On => Names != null && Names.Value;

        /// <summary>Runs a coroutine on the mod's long-lived runner.</summary>
        public static void Run(System.Collections.IEnumerator routine)
        {
            if (routine != null) Leaderboard.Runner().StartCoroutine(routine);
        }
    }
}
