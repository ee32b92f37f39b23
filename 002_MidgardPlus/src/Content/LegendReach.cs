using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// A legend's crescent shot: its blast, grown with the item's reach when it is loosed, goes off
    /// where it hits at the shot's odds.
    /// </summary>
    internal partial class LegendReach : MonoBehaviour
    {
        public float Arm;
        public float Blast;
        public float Chance;

        private void Start()
        {
            Projectile shot = GetComponent<Projectile>();
            if (shot != null)
            {
                shot.m_aoe = Random.value < Chance ? Blast : 0f;
            }
        }
    }
}
