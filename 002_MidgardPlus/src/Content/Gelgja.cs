using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Gelgja, the binding: raises a power's bound creature (a wolf of fire...) beside its caller,
    /// chained to the caller until either is gone.
    /// </summary>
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
            // The chain follows the creature and ends with it, so it is given no time of its own.
            LegendChain chain = LegendChain.Link(player, player.GetCenterPoint(), character, character.GetCenterPoint(), float.PositiveInfinity, Color.white, 0.06f);
            chain.Follow = body.transform;
            return character;
        }
    }
}
