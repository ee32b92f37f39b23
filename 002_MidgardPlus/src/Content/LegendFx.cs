using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The legendaries' effects and their budget: the server's "Legendary effects" switch and its
    /// "Most legendary effects allowed" at once, and this computer's "My legendary effects" level,
    /// which thins particles and lights. Every effect shown is kept until its life is up; the
    /// oldest make way once the budget is full.
    /// </summary>
    internal static partial class LegendFx
    {
        internal static Synced<bool> On;
        internal static Synced<int> Most;
        internal static ConfigEntry<string> Mine;

        private static readonly List<KeyValuePair<GameObject, float>> Alive = new List<KeyValuePair<GameObject, float>>();

        /// <summary>No effects at all: switched off by the server, or nothing to draw on.</summary>
        public static bool Blind => (On != null && !On.Value) || Jotunn.Managers.GUIManager.IsHeadless();

        /// <summary>This computer's level of effects.</summary>
        public static FxLevel Level
        {
            get
            {
                switch (Mine != null ? Mine.Value : "Full")
                {
                    case "Light": return FxLevel.Light;
                    case "Tame": return FxLevel.Tame;
                    default: return FxLevel.Full;
                }
            }
        }

        /// <summary>Every piece of an effect kept: the full level.</summary>
        public static bool Loud => Level == FxLevel.Full;

        private static int Budget => Mathf.Max(1, Most != null ? Most.Value : 48);

        /// <summary>Whether one more effect may be shown now.</summary>
        public static bool Allow()
        {
            if (Blind)
            {
                return false;
            }
            Prune();
            return Alive.Count < Budget;
        }

        /// <summary>A random size between the two.</summary>
        public static float Big(float least, float most) => Random.Range(least, most);

        /// <summary>Thins an effect to this computer's level: fewer particles, softer lights.</summary>
        public static void Dim(GameObject root)
        {
            if (root == null || Level == FxLevel.Full)
            {
                return;
            }
            float keep = Level == FxLevel.Tame ? 0.6f : 0.3f;
            foreach (ParticleSystem particles in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = particles.main;
                main.maxParticles = Mathf.Max(1, Mathf.RoundToInt(main.maxParticles * keep));
            }
            foreach (Light light in root.GetComponentsInChildren<Light>(true))
            {
                light.intensity *= keep;
            }
        }

        /// <summary>Whether a hit effect is kept: sounds always are, looks only while effects are shown.</summary>
        public static bool Heard(string name)
        {
            return !string.IsNullOrEmpty(name) && (name.StartsWith("sfx_", System.StringComparison.Ordinal) || !Blind);
        }

        /// <summary>Keeps an effect for its life, then takes it away; the oldest go first once the budget is full.</summary>
        public static void Keep(GameObject made, float life)
        {
            if (made == null)
            {
                return;
            }
            Prune();
            while (Alive.Count >= Budget)
            {
                GameObject oldest = Alive[0].Key;
                Alive.RemoveAt(0);
                if (oldest != null)
                {
                    Object.Destroy(oldest);
                }
            }
            Alive.Add(new KeyValuePair<GameObject, float>(made, Time.time + life));
            Object.Destroy(made, Mathf.Max(0.05f, life));
        }

        /// <summary>How many pieces to show: the first at the full level, the second below it.</summary>
        public static int Many(int full, int fewer) => Level == FxLevel.Full ? full : fewer;

        /// <summary>A thing's prefab name, without the "(Clone)" a copy carries.</summary>
        public static string NameOf(GameObject thing) => thing == null ? "" : Utils.GetPrefabName(thing);

        public static GameObject Show(string prefab, Vector3 at, Quaternion rotation, float size, float life, FxNear near)
        {
            return Show(LegendKit.Prefab(prefab), at, rotation, size, life, near);
        }

        /// <summary>An effect within the budget: a quiet copy of the prefab at the spot, sized and kept for its life.</summary>
        public static GameObject Show(GameObject prefab, Vector3 at, Quaternion rotation, float size, float life, FxNear near)
        {
            if (prefab == null || !Allow())
            {
                return null;
            }
            return Make(prefab, at, rotation, size, life, near);
        }

        /// <summary>An effect that is part of a moment (a waking, a stage reached): shown whenever effects are, outside the budget's check.</summary>
        public static GameObject Steady(string prefab, Vector3 at, Quaternion rotation, float size, float life, FxNear near)
        {
            GameObject source = LegendKit.Prefab(prefab);
            if (source == null || Blind)
            {
                return null;
            }
            return Make(source, at, rotation, size, life, near);
        }

        private static GameObject Make(GameObject prefab, Vector3 at, Quaternion rotation, float size, float life, FxNear near)
        {
            if (near == FxNear.Ground)
            {
                at = LegendKit.Ground(at);
            }
            bool was = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            GameObject made;
            try
            {
                made = Object.Instantiate(prefab, at, rotation);
            }
            finally
            {
                ZNetView.m_forceDisableInit = was;
            }
            if (made == null)
            {
                return null;
            }
            made.transform.localScale = prefab.transform.localScale * size;
            Dim(made);
            Keep(made, life);
            return made;
        }

        /// <summary>Drops the effects whose life is up from the count.</summary>
        public static void Tick()
        {
            Prune();
        }

        private static void Prune()
        {
            float now = Time.time;
            Alive.RemoveAll(e => e.Key == null || e.Value <= now);
        }
    }
}
