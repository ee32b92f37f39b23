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

        // The bag-to-hand handling of weapons (sidearm, quiver, the body's own weapons, what it
        // cannot show) belongs to the gear feature, not held here.
        public static void ClearUnshowable(Container bag, Humanoid humanoid) { }
        public static void EnsureUsable(Character character, Humanoid humanoid, float strength) { }
        public static void KeepSidearm(Container bag, Humanoid humanoid) { }
        public static void RestoreNativeWeapons(Humanoid humanoid) { }
        public static void StashNativeWeapons(Container bag, Humanoid humanoid) { }
        public static void StockQuiver(Container bag, Humanoid humanoid) { }
    }
}
