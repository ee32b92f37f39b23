using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class HearthStands
    {
        public static Synced<bool> Swap;
        public static ConfigEntry<KeyboardShortcut> SwapKey;

        private static readonly ItemDrop.ItemData.ItemType[] Worn =
        {
            ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.ItemType.Legs, ItemDrop.ItemData.ItemType.Shoulder,
        };

        private static readonly ItemDrop.ItemData.ItemType[] Held =
        {
            ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft,
            ItemDrop.ItemData.ItemType.Bow, ItemDrop.ItemData.ItemType.Shield, ItemDrop.ItemData.ItemType.Tool, ItemDrop.ItemData.ItemType.Torch,
        };

        /// <summary>One place of a stand and what the swap moves: the player's item onto it, its item to the player.</summary>
        private sealed class Place
        {
            public int Index;
            public ItemDrop.ItemData Give, Take;
        }

        /// <summary>
        /// The swap key on an armour stand trades the helmet, chest, legs and cape worn for what its slots hold; on an
        /// item stand or weapon rack, the item in hand for the one on it. What the stand held is worn. Nothing starts
        /// when the bag has no room for what comes off the stand, and what still does not fit lands at the feet.
        /// </summary>
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (Swap == null || !Swap.Value || SwapKey == null || player == null || player.IsDead() || Ui.Busy() || !Shortcuts.Down(SwapKey.Value)) return;
            GameObject hovered = player.GetHoverObject();
            ArmorStand armour = hovered != null ? hovered.GetComponentInParent<ArmorStand>() : null;
            ItemStand rack = hovered != null && armour == null ? hovered.GetComponentInParent<ItemStand>() : null;
            ZNetView view = armour != null ? armour.GetComponent<ZNetView>() : rack != null ? rack.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || !PrivateArea.CheckAccess(view.transform.position)) return;

            Inventory bag = player.GetInventory();
            List<ItemDrop.ItemData> equipped = bag.GetAllItems().Where(i => i.m_equipped).ToList();
            List<Place> places = new List<Place>();
            if (armour != null)
                for (int i = 0; i < armour.m_slots.Count; i++)
                {
                    ItemDrop.ItemData.ItemType[] kinds = Worn.Where(armour.m_slots[i].m_supportedTypes.Contains).ToArray();
                    if (kinds.Length > 0)
                        places.Add(new Place { Index = i, Give = equipped.FirstOrDefault(e => kinds.Contains(e.m_shared.m_itemType)), Take = Load(armour.GetAttachedItem(i), view.GetZDO(), i) });
                }
            else
            {
                ItemDrop.ItemData hand = player.GetRightItem() ?? equipped.FirstOrDefault(e => Held.Contains(e.m_shared.m_itemType));
                if (hand != null && (!Held.Contains(hand.m_shared.m_itemType) || !rack.CanAttach(hand))) hand = null;
                places.Add(new Place { Index = -1, Give = hand, Take = Load(rack.GetAttachedItem(), view.GetZDO(), -1) });
            }
            places.RemoveAll(p => p.Give == null && p.Take == null);
            if (places.Count == 0) return;
            if (bag.GetEmptySlots() + places.Count(p => p.Give != null) < places.Count(p => p.Take != null))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("hearth_swap_room"));
                return;
            }

            if (!view.IsOwner()) view.ClaimOwnership();
            ZDO zdo = view.GetZDO();
            foreach (Place place in places)
            {
                string key = place.Index < 0 ? "item" : place.Index + "_item";
                if (place.Give != null)
                {
                    player.UnequipItem(place.Give);
                    bag.RemoveItem(place.Give);
                    zdo.Set(key, place.Give.m_dropPrefab.name);
                    ItemDrop.SaveToZDO(place.Index, place.Give, zdo);
                }
                else zdo.Set(key, "");
                if (place.Take == null) continue;
                Vector2i slot = bag.FindEmptySlot(false);
                if (slot.x >= 0 && bag.AddItem(place.Take, slot)) player.EquipItem(place.Take);
                else ItemDrop.DropItem(place.Take, place.Take.m_stack, player.transform.position, Quaternion.identity);
            }
            player.Message(MessageHud.MessageType.Center, Loc.T("hearth_swap_done"));
        }

        /// <summary>The item a stand (index -1) or an armour stand's slot holds, whole, with its quality and custom data; null when empty.</summary>
        private static ItemDrop.ItemData Load(string name, ZDO zdo, int index)
        {
            GameObject prefab = name.Length > 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (prefab == null) return null;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            ItemDrop.LoadFromZDO(index, item, zdo);
            return item;
        }
    }
}
