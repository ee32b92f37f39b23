/*
 * Adds three workbench furniture pieces that hold trophies. Init hooks Register to Jotunn's
 * OnVanillaPrefabsAvailable event, and Register builds each piece with Features.AddBlank and
 * attaches a Display with its slot count. Display keeps each slot's trophy prefab name, who placed
 * it and the day on the piece's ZDO, under keys ending in the slot index. Using a trophy on the
 * piece fills the first free slot, and interacting empties the last filled one. For the hover
 * text, CreatureOf turns each stored trophy name into the name of a creature that drops it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class TrophyDisplays
    {
        /// <summary>
        /// Null counts as off in the check Register hands to every piece.
        /// </summary>
        public static Synced<bool> Enabled;

        /// <summary>
        /// Keeps Register from being subscribed twice, which would run it twice each time the event
        /// fires.
        /// </summary>
        private static bool _hooked;

        /// <summary>The three trophy pieces are registered once the game's prefabs exist; each is in the hammer while the setting is on.</summary>
        public static void Init()
        {
            if (_hooked) return;
            _hooked = true;
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        private static void Register()
        {
            Func<bool> on = () => Enabled != null && Enabled.Value;
            Add("MP_TrophyPlaque", new Vector3(1f, 1f, 0.1f), WearNTear.MaterialType.Wood, "trophy_plaque", 1, on, ("Wood", 6), ("BronzeNails", 2));
            Add("MP_TrophyPedestal", new Vector3(1f, 1f, 1f), WearNTear.MaterialType.Stone, "trophy_pedestal", 1, on, ("Stone", 12), ("IronNails", 4), ("SurtlingCore", 1));
            Add("MP_TrophyRack", new Vector3(3f, 0.5f, 0.4f), WearNTear.MaterialType.Wood, "trophy_rack", 4, on, ("FineWood", 10), ("BronzeNails", 4));
        }

        private static void Add(string name, Vector3 size, WearNTear.MaterialType material, string token, int slots, Func<bool> on, params (string, int)[] cost)
        {
            GameObject prefab = Features.AddBlank(name, size, material, token, PieceCategories.Furniture, CraftingStations.Workbench, on, cost);
            // AddBlank can return null, and then no Display is added; the slot count set here
            // replaces the default of 1.
            if (prefab != null) prefab.AddComponent<Display>().m_slots = slots;
        }

        /// <summary>
        /// A trophy piece: like an item stand it takes trophies, and nothing else, into its places (one, or four on the
        /// rack); use takes the last one put up down into the bag. Its ZDO keeps each trophy with who put it up and on
        /// which day, which its nameplate shows with the creature's name.
        /// </summary>
        internal sealed class Display : MonoBehaviour, Interactable, Hoverable
        {
            /// <summary>
            /// Slots run from 0 to m_slots - 1; the rack's last trophy is kept under MP_Trophy3,
            /// with its placer and day under MP_TrophyBy3 and MP_TrophyDay3.
            /// </summary>
            public int m_slots = 1;

            /// <summary>
            /// Null when the piece has no valid network view; every slot then reads as empty.
            /// </summary>
            private ZDO Zdo => GetComponent<ZNetView>() is ZNetView view && view.IsValid() ? view.GetZDO() : null;

            /// <summary>
            /// An empty string marks a free slot.
            /// </summary>
            private string TrophyAt(int i) => Zdo?.GetString("MP_Trophy" + i, "") ?? "";

            public bool UseItem(Humanoid user, ItemDrop.ItemData item)
            {
                // The first free slot, or -1 when all are full; on the rack with slots 0 and 1
                // filled, free is 2.
                int free = Enumerable.Range(0, m_slots).FirstOrDefault(i => TrophyAt(i) == "", -1);
                // Refused, leaving the item in the bag, unless it is a trophy with a drop prefab,
                // a slot is free and the ZDO exists.
                if (item?.m_dropPrefab == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy || free < 0 || Zdo == null) return false;
                user.GetInventory().RemoveItem(item, 1);
                ZNetView view = GetComponent<ZNetView>();
                if (!view.IsOwner()) view.ClaimOwnership();
                Zdo.Set("MP_Trophy" + free, item.m_dropPrefab.name);
                // A player's own name for players, else the user's hover name.
                Zdo.Set("MP_TrophyBy" + free, (user as Player)?.GetPlayerName() ?? user.GetHoverName());
                // Day 0 is stored when EnvMan does not exist yet.
                Zdo.Set("MP_TrophyDay" + free, EnvMan.instance != null ? EnvMan.instance.GetDay() : 0);
                return true;
            }

            public bool Interact(Humanoid user, bool hold, bool alt)
            {
                // Takes from the highest filled slot, so trophies come off in reverse of the order
                // slots fill; -1 when every slot is empty.
                int last = Enumerable.Range(0, m_slots).LastOrDefault(i => TrophyAt(i) != "", -1);
                GameObject prefab = last >= 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(TrophyAt(last)) : null;
                // A held press does nothing, and a slot whose stored name no longer resolves to an
                // item is never emptied by use.
                if (hold || prefab == null) return false;
                // When AddItem returns null the trophy is dropped into the world just above the
                // piece instead.
                if (user.GetInventory().AddItem(prefab, 1) == null)
                    ItemDrop.DropItem(prefab.GetComponent<ItemDrop>().m_itemData, 1, transform.position + Vector3.up, Quaternion.identity);
                ZNetView view = GetComponent<ZNetView>();
                if (!view.IsOwner()) view.ClaimOwnership();
                // Only the trophy key is cleared; the placer and day stay behind until the slot is
                // next filled, which overwrites them.
                Zdo.Set("MP_Trophy" + last, "");
                return true;
            }

            public string GetHoverText()
            {
                Piece piece = GetComponent<Piece>();
                // The piece's name token and each slot line are built raw and localized together
                // at the end.
                StringBuilder text = new StringBuilder(piece != null ? piece.m_name : "");
                // One line for each filled slot, giving the creature, the placer and the day.
                for (int i = 0; i < m_slots; i++)
                    if (TrophyAt(i) != "")
                        text.Append('\n').Append(Loc.T("trophy_plate", CreatureOf(TrophyAt(i)), Zdo.GetString("MP_TrophyBy" + i, ""), Zdo.GetInt("MP_TrophyDay" + i, 0)));
                return Localization.instance != null ? Localization.instance.Localize(text.ToString()) : text.ToString();
            }
        }

        /// <summary>The name of the creature that drops the trophy, else the trophy's own name.</summary>
        internal static string CreatureOf(string trophy)
        {
            // Returns the name of the first scene prefab that has both CharacterDrop and Character
            // and lists the trophy among its drops. GetHoverText calls this once for every filled
            // slot, so each hover walks all prefabs that many times.
            foreach (GameObject prefab in ZNetScene.instance != null ? ZNetScene.instance.m_prefabs : new List<GameObject>())
                if (prefab != null && prefab.GetComponent<CharacterDrop>() is CharacterDrop drops && prefab.GetComponent<Character>() is Character creature
                    && drops.m_drops.Any(d => d.m_prefab != null && d.m_prefab.name == trophy))
                    return creature.m_name;
            // With no creature found, falls back to the trophy item's own name, and to the raw
            // prefab name when the item database does not know it either.
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(trophy) : null;
            return item != null ? item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : trophy;
        }
    }
}
