using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// What a companion notices and whose things it may touch: the threats near it, what is after
    /// it or its leader, hazardous spots, and its owner's right to a chest or a spot. Also how a
    /// name is said in words.
    /// </summary>
    internal static partial class CompanionSense
    {
        /// <summary>"a X" or "an X".</summary>
        public static string A(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }
            return ("aeiouAEIOU".IndexOf(name[0]) >= 0 ? "an " : "a ") + name;
        }

        /// <summary>A name in plain words, through the game's table.</summary>
        public static string Plain(string name)
        {
            return CompanionFight.Named(name);
        }

        /// <summary>Below the water's surface, where a companion would drown.</summary>
        public static bool Hazard(Vector3 position)
        {
            return ZoneSystem.instance != null && position.y < ZoneSystem.instance.m_waterLevel - 1.5f;
        }

        /// <summary>Whether the creature is going for the companion or its leader.</summary>
        public static bool IsAfter(Character creature, Character self, Player leader)
        {
            if (creature == null || creature.IsDead())
            {
                return false;
            }
            MonsterAI ai = creature.GetBaseAI() as MonsterAI;
            Character target = ai != null ? ai.GetTargetCreature() : null;
            return target != null && (target == self || (leader != null && target == leader));
        }

        /// <summary>The nearest living thing within range of the spot that is after the companion or its leader.</summary>
        public static Character NearestAfter(Character self, Vector3 at, float range, Player leader)
        {
            Character best = null;
            float bestDistance = range;
            foreach (Character other in Character.GetAllCharacters())
            {
                if (other == self || !IsAfter(other, self, leader))
                {
                    continue;
                }
                float distance = Vector3.Distance(at, other.transform.position);
                if (distance <= bestDistance)
                {
                    best = other;
                    bestDistance = distance;
                }
            }
            return best;
        }

        /// <summary>
        /// The nearest foe within range of the spot: never a player, a tame or a companion. Strict
        /// takes only foes that are after the companion or its leader.
        /// </summary>
        public static Character NearestThreat(Character self, Vector3 at, float range, Player leader, bool strict)
        {
            Character best = null;
            float bestDistance = range;
            foreach (Character other in Character.GetAllCharacters())
            {
                if (other == self || !CompanionFight.Fair(other) || !BaseAI.IsEnemy(self, other))
                {
                    continue;
                }
                if (strict && !IsAfter(other, self, leader))
                {
                    continue;
                }
                float distance = Vector3.Distance(at, other.transform.position);
                if (distance <= bestDistance)
                {
                    best = other;
                    bestDistance = distance;
                }
            }
            return best;
        }

        /// <summary>Where the owner may act: outside wards they have no access to (checked where the owner plays).</summary>
        public static bool OwnerCanAccess(Vector3 position, long ownerId)
        {
            Player local = Player.m_localPlayer;
            if (local == null || local.GetPlayerID() != ownerId)
            {
                return true;
            }
            return PrivateArea.CheckAccess(position, 0f, false, false);
        }

        /// <summary>A chest the owner may use: not a private chest of somebody else, and in reach of the owner's access.</summary>
        public static bool OwnerCanUse(Container chest, long ownerId)
        {
            if (chest == null)
            {
                return false;
            }
            if (chest.m_privacy == Container.PrivacySetting.Private)
            {
                ZNetView view = chest.GetComponentInParent<ZNetView>();
                long creator = view != null && view.IsValid() ? view.GetZDO().GetLong(ZDOVars.s_creator, 0L) : 0L;
                if (creator != 0L && creator != ownerId)
                {
                    return false;
                }
            }
            return !chest.m_checkGuardStone || OwnerCanAccess(chest.transform.position, ownerId);
        }

        public static long OwnerId(ZNetView nview)
        {
            return nview != null && nview.IsValid() ? nview.GetZDO().GetLong("MP_OwnerId", 0L) : 0L;
        }
    }
}
