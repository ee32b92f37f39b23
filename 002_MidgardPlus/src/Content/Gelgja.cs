using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>Gelgja, the binding: raises a power's bound creature (a wolf of fire...) beside its caller.</summary>
    internal static partial class Gelgja
    {
        /// <summary>The creature risen at the spot, facing along the direction, with that much health; null when it cannot rise.</summary>
        public static Character Rise(GameObject made, Player player, Vector3 at, Vector3 facing, float health)
        {
            if (made == null || player == null)
            {
                return null;
            }
            GameObject body = Object.Instantiate(made, at, Quaternion.LookRotation(JarlPowers.Flat(facing, player.transform.forward)));
            Character character = body != null ? body.GetComponent<Character>() : null;
            if (character == null)
            {
                if (body != null)
                {
                    Object.Destroy(body);
                }
                return null;
            }
            character.m_health = health;
            character.SetHealth(health);
            return character;
        }
    }
}
