using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// A healer companion ("Healer companion"): every few seconds it heals each hurt player and
    /// companion within its range by the heal amount. LastLook says why it tended nobody.
    /// </summary>
    internal static partial class CompanionHealer
    {
        public static string LastLook;

        // When each one it tended may be tended again, by instance id.
        private static readonly Dictionary<int, float> NextFor = new Dictionary<int, float>();

        /// <summary>Heals those in range that are hurt and due; the number tended.</summary>
        public static int TryHeal(Character self, float range, float amount, float seconds)
        {
            if (self == null || self.IsDead() || range <= 0f || amount <= 0f)
            {
                LastLook = "healing is set to nothing";
                return 0;
            }
            int tended = 0;
            bool anyHurt = false;
            foreach (Character other in Character.GetAllCharacters())
            {
                if (other == null || other.IsDead() || (!other.IsPlayer() && !CompanionFight.IsCompanion(other)))
                {
                    continue;
                }
                if (other.GetHealth() >= other.GetMaxHealth() || Vector3.Distance(other.transform.position, self.transform.position) > range)
                {
                    continue;
                }
                anyHurt = true;
                int id = other.GetInstanceID();
                if (NextFor.TryGetValue(id, out float at) && Time.time < at)
                {
                    continue;
                }
                NextFor[id] = Time.time + Mathf.Max(0.5f, seconds);
                other.Heal(amount, true);
                tended++;
                Plugin.Detail(self.m_name + " healed " + CompanionFight.Named(other.IsPlayer() ? ((Player)other).GetPlayerName() : other.m_name) + " by " + amount.ToString("0") + ".");
            }
            if (tended == 0)
            {
                LastLook = anyHurt ? "those it tends were healed a moment ago" : "nobody near it is hurt";
            }
            if (NextFor.Count > 256)
            {
                NextFor.Clear();
            }
            return tended;
        }
    }
}
