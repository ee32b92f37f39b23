using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>Odin's twin blades' kit, which other legends borrow: a look or sound at a spot, the foes around a spot, a burn, and the weapon's might.</summary>
    internal static partial class OdinsTwinBlades
    {
        private const float BurnFor = 4f;

        /// <summary>The burning foes: fire left to deal, and until when.</summary>
        private static readonly Dictionary<Character, KeyValuePair<float, float>> Burning = new Dictionary<Character, KeyValuePair<float, float>>();

        /// <summary>Sets a burn on a character: the fire is dealt once now, so it is never lost.</summary>
        public static void Ail(Character character, float burn)
        {
            if (character == null || character.IsDead() || burn <= 0f)
            {
                return;
            }
            Burning[character] = new KeyValuePair<float, float>(burn, Time.time + BurnFor);
            HitData hit = new HitData();
            hit.m_damage.m_fire = burn;
            hit.m_point = character.GetCenterPoint();
            character.Damage(hit);
        }

        /// <summary>Whether the character is still burning from a power.</summary>
        internal static bool Burns(Character character)
        {
            return character != null && Burning.TryGetValue(character, out KeyValuePair<float, float> burn) && Time.time < burn.Value;
        }

        /// <summary>The living foes of the player within the radius of the spot.</summary>
        public static void Around(Player player, Vector3 at, float radius, List<Character> near)
        {
            near.Clear();
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character != null && !character.IsDead() && LegendPowers.Foe(player, character)
                    && Vector3.Distance(character.transform.position, at) <= radius + character.GetRadius())
                {
                    near.Add(character);
                }
            }
        }

        public static float Might(ItemDrop.ItemData item) => LegendKit.Might(item);

        public static float Roll(Player player, ItemDrop.ItemData item, float share) => LegendKit.Roll(player, item, share);

        /// <summary>A look or a sound at a spot.</summary>
        public static void Show(string look, Vector3 at)
        {
            LegendFx.Show(look, at, Quaternion.identity, 1f, 3f, FxNear.Push);
        }
    }
}
