using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// How brightly a held legendary glows, shared with the players around: each value is
    /// published on the player's ZDO under its key (throttled), and read back by everyone under
    /// the key's stable hash. Also the plain glow of one renderer.
    /// </summary>
    internal static partial class LegendLit
    {
        /// <summary>A change smaller than this is not sent.</summary>
        private const float Step = 0.02f;

        /// <summary>Sends at most this often.</summary>
        private const float Every = 0.25f;

        public static readonly int Emission = Shader.PropertyToID("_EmissionColor");

        /// <summary>Takes the glow off a model's surfaces; how many materials it darkened.</summary>
        public static int Darken(GameObject root)
        {
            if (root == null)
            {
                return 0;
            }
            int dark = 0;
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material material in renderer.sharedMaterials ?? new Material[0])
                {
                    if (material != null && material.HasProperty(Emission))
                    {
                        material.SetColor(Emission, Color.black);
                        dark++;
                    }
                }
            }
            return dark;
        }

        /// <summary>Sets one renderer's glow.</summary>
        public static void Emit(Renderer r, Color glow)
        {
            if (r == null)
            {
                return;
            }
            foreach (Material material in r.sharedMaterials ?? new Material[0])
            {
                if (material != null && material.HasProperty(Emission))
                {
                    material.SetColor(Emission, glow);
                    material.EnableKeyword("_EMISSION");
                }
            }
        }

        /// <summary>Publishes a value on the player's own ZDO when it changed enough, at most every quarter second.</summary>
        public static void Publish(Player me, string key, float value, ref float sent, ref float sentAt)
        {
            if (me == null || string.IsNullOrEmpty(key) || Mathf.Abs(value - sent) < Step || Time.time - sentAt < Every)
            {
                return;
            }
            ZNetView view = me.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null || !view.IsOwner())
            {
                return;
            }
            zdo.Set(key, value);
            sent = value;
            sentAt = Time.time;
        }

        /// <summary>What a player published under a key's hash; -1 when nothing was.</summary>
        public static float Read(Player player, int hash)
        {
            ZNetView view = player != null ? player.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo == null ? -1f : zdo.GetFloat(hash, -1f);
        }
    }
}
