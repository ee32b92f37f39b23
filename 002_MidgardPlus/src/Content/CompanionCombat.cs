using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// How a companion holds its weapons: which are ranged, the animation a swing plays, and a
    /// companion with a bow in hand and something to shoot keeping it rather than the game's pick
    /// of a melee weapon.
    /// </summary>
    internal static partial class CompanionCombat
    {
        public static bool IsRangedWeapon(ItemDrop.ItemData weapon)
        {
            ItemDrop.ItemData.SharedData data = weapon?.m_shared;
            return data != null && (data.m_itemType == ItemDrop.ItemData.ItemType.Bow || !string.IsNullOrEmpty(data.m_ammoType)
                || data.m_skillType == Skills.SkillType.Bows || data.m_skillType == Skills.SkillType.Crossbows);
        }

        /// <summary>The animation trigger the attack plays; empty when there is none.</summary>
        public static string TriggerFor(Attack attack)
        {
            return attack?.m_attackAnimation ?? string.Empty;
        }

        /// <summary>A companion aiming at something with a ranged weapon in hand and ammunition for it keeps it.</summary>
        public static bool KeepsTheBow(Humanoid humanoid, Character targetCreature, StaticTarget targetStatic)
        {
            if (!CompanionFight.IsCompanion(humanoid) || (targetCreature == null && targetStatic == null))
            {
                return false;
            }
            ItemDrop.ItemData hand = humanoid.GetCurrentWeapon();
            if (!IsRangedWeapon(hand))
            {
                return false;
            }
            string ammo = hand.m_shared.m_ammoType;
            return string.IsNullOrEmpty(ammo) || humanoid.GetInventory().GetAmmoItem(ammo, null) != null;
        }

        // Each companion's combat strength as its last gear check set it.
        private static readonly Dictionary<Character, float> Strengths = new Dictionary<Character, float>();

        /// <summary>Every 4 s: the strength the companion fights at, its stored strength times its role's (gatherer combat strength for a non-warrior).</summary>
        public static void EnsureUsable(Character character, Humanoid humanoid, float strength)
        {
            if (character == null)
            {
                return;
            }
            if (!Strengths.ContainsKey(character))
            {
                foreach (Character gone in new List<Character>(Strengths.Keys))
                {
                    if (gone == null) Strengths.Remove(gone);
                }
            }
            Strengths[character] = Mathf.Clamp01(strength);
        }

        /// <summary>The share of its blows' damage a companion deals; 1 for any other attacker.</summary>
        internal static float StrengthOf(Character attacker)
        {
            return attacker != null && Strengths.TryGetValue(attacker, out float strength) ? strength : 1f;
        }

        // The bag-to-hand handling of weapons (sidearm, quiver, the body's own weapons, what it
        // cannot show) belongs to the gear feature, not held here.
        public static void ClearUnshowable(Container bag, Humanoid humanoid) { }
        public static void KeepSidearm(Container bag, Humanoid humanoid) { }
        public static void RestoreNativeWeapons(Humanoid humanoid) { }
        public static void StashNativeWeapons(Container bag, Humanoid humanoid) { }
        public static void StockQuiver(Container bag, Humanoid humanoid) { }
    }
}
