using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Dual wielding: with the off-hand key held, a one-handed weapon equipped while the right hand holds
    /// a weapon goes to the left hand instead (marked MP_OffHand so it comes back there after loading).
    /// Swings then alternate between the hands.
    /// </summary>
    internal static partial class DualWield
    {
        public static Synced<bool> Enabled;
        public static ConfigEntry<KeyboardShortcut> OffHandKey;
        public static Synced<bool> TwoHanded;
        public static Synced<bool> Pickaxes;
        public static Synced<float> DamageMultiplier;
        public static Synced<float> StaminaMultiplier;

        private const string Mark = "MP_OffHand";

        /// <summary>The item equipped through a toggle with the off-hand key held.</summary>
        private static ItemDrop.ItemData _toggledOffHand;
        /// <summary>The next swing of each humanoid is the left hand's.</summary>
        private static readonly HashSet<Humanoid> LeftNext = new HashSet<Humanoid>();

        /// <summary>The humanoid whose attack is starting.</summary>
        private static Humanoid _swinger;

        public static bool FromQueue;
        public static bool Loading;
        public static ItemDrop.ItemData ForcedWeapon;
        public static Humanoid ForcedFor;

        private static readonly HarmonyLib.AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftHand = SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_leftItem");

        private static bool On => Enabled?.Value == true && LeftHand != null;

        /// <summary>The item in the left hand.</summary>
        private static ItemDrop.ItemData LeftItem(Humanoid humanoid) => LeftHand != null ? LeftHand(humanoid) : null;

        public static ItemDrop.ItemData RightItem(Humanoid instance) => instance?.GetRightItem();

        /// <summary>Whether the off-hand key asks for this item (held now, or held when its toggle was queued).</summary>
        private static bool Asked(ItemDrop.ItemData item)
        {
            if (Loading && item.m_customData.ContainsKey(Mark)) return true;
            if (FromQueue && _toggledOffHand == item) return true;
            return OffHandKey != null && Shortcuts.Held(OffHandKey.Value);
        }

        /// <summary>Why the item cannot go to the left hand, or null when it can.</summary>
        private static string WhyNot(Player player, ItemDrop.ItemData item)
        {
            ItemDrop.ItemData right = RightItem(player);
            if (right == null || !right.IsWeapon() || right == item) return "dual_need_main";
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            bool twoHanded = type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                || right.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            if (type != ItemDrop.ItemData.ItemType.OneHandedWeapon && !twoHanded) return "dual_not_weapon";
            if (twoHanded && !TwoHanded.Value) return "dual_no_two_handed";
            if (item.m_shared.m_skillType == Skills.SkillType.Pickaxes && !Pickaxes.Value) return "dual_no_pickaxe";
            return null;
        }

        public static bool WantsOffHand(Player player, ItemDrop.ItemData item)
        {
            if (!On || player == null || item == null || !item.IsWeapon() || !Asked(item)) return false;
            return WhyNot(player, item) == null;
        }

        /// <summary>With the key held for a weapon the left hand cannot take, the player is told why.</summary>
        public static void TellWhyNot(Player player, ItemDrop.ItemData item)
        {
            if (!On || player == null || item == null || !item.IsWeapon() || Loading || OffHandKey == null || !Shortcuts.Held(OffHandKey.Value)) return;
            string why = WhyNot(player, item);
            if (why != null && player == Player.m_localPlayer) player.Message(MessageHud.MessageType.Center, Loc.T(why));
        }

        public static bool EquipOffHand(Player player, ItemDrop.ItemData item, bool triggerEquipEffects)
        {
            if (!player.GetInventory().ContainsItem(item)) return false;
            ItemDrop.ItemData left = LeftItem(player);
            if (left == item) return true;
            if (left != null) player.UnequipItem(left);
            LeftHand(player) = item;
            item.m_equipped = true;
            item.m_customData[Mark] = "1";
            if (_toggledOffHand == item) _toggledOffHand = null;
            return true;
        }

        public static void NoteToggle(Player instance, ItemDrop.ItemData item)
        {
            if (On && item != null && OffHandKey != null && Shortcuts.Held(OffHandKey.Value)) _toggledOffHand = item;
        }

        /// <summary>Both hands hold weapons and the left one is the off hand.</summary>
        private static bool Dual(Humanoid humanoid)
        {
            if (!On || !(humanoid is Player)) return false;
            ItemDrop.ItemData left = LeftItem(humanoid);
            ItemDrop.ItemData right = RightItem(humanoid);
            return left != null && right != null && left.IsWeapon() && right.IsWeapon() && left.m_customData.ContainsKey(Mark);
        }

        /// <summary>The dual stance replaces the game's animation setup.</summary>
        public static bool Stance(Humanoid instance) => Dual(instance);

        /// <summary>Every other primary swing is the left hand's: its weapon is forced as the current one.</summary>
        public static void BeforeAttack(Humanoid instance, bool secondaryAttack)
        {
            _swinger = instance;
            ForcedWeapon = null;
            ForcedFor = null;
            if (secondaryAttack || !Dual(instance) || !LeftNext.Contains(instance)) return;
            ForcedWeapon = LeftItem(instance);
            ForcedFor = instance;
        }

        /// <summary>A swing that started passes the turn to the other hand; a dual swing costs and hits by the multipliers.</summary>
        public static void AfterAttack(bool result)
        {
            Humanoid who = _swinger;
            _swinger = null;
            if (!result || who == null || !Dual(who)) return;
            if (!LeftNext.Add(who)) LeftNext.Remove(who);
            Attack attack = who.GetCurrentAttack();
            if (attack != null)
            {
                attack.m_attackStamina *= StaminaMultiplier.Value;
                attack.m_damageMultiplier *= DamageMultiplier.Value;
            }
        }

        public static void Restore()
        {
            ForcedWeapon = null;
            ForcedFor = null;
        }

        /// <summary>Marked off-hand items sit out the game's re-equip of the inventory.</summary>
        public static List<ItemDrop.ItemData> HoldBackOffHands(Player instance)
        {
            Loading = true;
            List<ItemDrop.ItemData> held = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in instance.GetInventory().GetAllItems())
            {
                if (item.m_equipped && item.m_customData.ContainsKey(Mark))
                {
                    item.m_equipped = false;
                    held.Add(item);
                }
            }
            return held;
        }

        /// <summary>The held-back items go to the left hand once the right hand is equipped.</summary>
        public static void EquipHeldBack(Player instance, List<ItemDrop.ItemData> state)
        {
            try
            {
                foreach (ItemDrop.ItemData item in state ?? new List<ItemDrop.ItemData>())
                {
                    if (!On || !EquipOffHand(instance, item, false)) item.m_customData.Remove(Mark);
                }
            }
            finally
            {
                Loading = false;
            }
        }

        /// <summary>Both hands are drawn when dual wielding (the stand-in's look shows each hand's item).</summary>
        public static bool ShowBoth(Humanoid instance, bool onlyRightHand, bool animation) => Dual(instance) && !onlyRightHand;
    }
}
