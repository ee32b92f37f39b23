using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>The jarl legends' strike kit, which the other legends' powers borrow: a flat aim, one element's damage, a blow and a look.</summary>
    internal static partial class JarlPowers
    {
        /// <summary>The direction laid flat on the ground; the fallback (itself flattened) when nothing of it is left.</summary>
        public static Vector3 Flat(Vector3 direction, Vector3 fallback)
        {
            direction.y = 0f;
            if (direction.sqrMagnitude > 0.0001f)
            {
                return direction.normalized;
            }
            fallback.y = 0f;
            return fallback.sqrMagnitude > 0.0001f ? fallback.normalized : Vector3.forward;
        }

        /// <summary>An amount of damage all of one type.</summary>
        public static HitData.DamageTypes Of(HitData.DamageType type, float amount)
        {
            HitData.DamageTypes damage = default(HitData.DamageTypes);
            switch (type)
            {
                case HitData.DamageType.Blunt: damage.m_blunt = amount; break;
                case HitData.DamageType.Slash: damage.m_slash = amount; break;
                case HitData.DamageType.Pierce: damage.m_pierce = amount; break;
                case HitData.DamageType.Fire: damage.m_fire = amount; break;
                case HitData.DamageType.Frost: damage.m_frost = amount; break;
                case HitData.DamageType.Poison: damage.m_poison = amount; break;
                case HitData.DamageType.Spirit: damage.m_spirit = amount; break;
                default: damage.m_lightning = amount; break;
            }
            return damage;
        }

        /// <summary>A look at a spot, turned along a direction.</summary>
        public static void Show(string look, Vector3 at, Vector3 forward)
        {
            Vector3 flat = Flat(forward, Vector3.forward);
            LegendFx.Show(look, at, Quaternion.LookRotation(flat), 1f, 3f, FxNear.Push);
        }

        /// <summary>A power's blow on one character, credited to the player, pushing along the direction (away from the player when none).</summary>
        public static void Strike(Player player, ItemDrop.ItemData held, Character character, HitData.DamageTypes damage, float push, float stagger, Vector3 direction)
        {
            if (character == null || character.IsDead())
            {
                return;
            }
            Vector3 dir = direction.sqrMagnitude > 0.0001f ? direction.normalized
                : player != null ? Flat(character.transform.position - player.transform.position, player.transform.forward) : Vector3.forward;
            HitData hit = new HitData();
            hit.m_damage = damage;
            hit.m_pushForce = push;
            hit.m_staggerMultiplier = stagger;
            hit.m_dir = dir;
            hit.m_point = character.GetCenterPoint();
            hit.m_skill = held != null ? held.m_shared.m_skillType : Skills.SkillType.None;
            hit.SetAttacker(player);
            character.Damage(hit);
        }
    }
}
