using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>The companion's bag and the gear in it.</summary>
    internal static partial class CompanionGear
    {
        public static bool BagReady(Container bag)
        {
            return bag != null && bag.GetInventory() != null;
        }

        /// <summary>Drops everything in the bag, and the gear it was given, at the spot.</summary>
        public static void DropAll(Container bag, Humanoid humanoid, Vector3 position)
        {
            if (bag == null || bag.GetInventory() == null)
            {
                return;
            }
            Inventory inventory = bag.GetInventory();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToArray())
            {
                if (item.m_dropPrefab != null)
                {
                    GameObject go = Object.Instantiate(item.m_dropPrefab, position + Vector3.up * 0.5f, Quaternion.identity);
                    ItemDrop drop = go.GetComponent<ItemDrop>();
                    if (drop != null)
                    {
                        drop.m_itemData = item.Clone();
                        drop.m_itemData.m_equipped = false;
                    }
                }
                inventory.RemoveItem(item);
            }
            Inventory worn = humanoid != null ? humanoid.GetInventory() : null;
            if (worn == null)
            {
                return;
            }
            foreach (ItemDrop.ItemData item in worn.GetAllItems().FindAll(IsGiven))
            {
                humanoid.UnequipItem(item);
                worn.RemoveItem(item);
                item.m_customData.Remove(GivenKey);
                ItemDrop.DropItem(item, item.m_stack, position + Vector3.up * 0.5f, Quaternion.identity);
            }
        }

        internal static Synced<bool> Setting;
        internal static bool On => Setting != null && Setting.Value;

        private const string GivenKey = "MP_Given";
        internal const string WornKey = "MP_Worn";

        /// <summary>Gear a companion takes in hand: a weapon or a shield, but not the axe or pickaxe it works with.</summary>
        internal static bool Wearable(ItemDrop.ItemData it)
        {
            ItemDrop.ItemData.SharedData data = it?.m_shared;
            return data != null && (data.m_itemType == ItemDrop.ItemData.ItemType.Shield
                || it.IsWeapon() && data.m_skillType != Skills.SkillType.Axes && data.m_skillType != Skills.SkillType.Pickaxes);
        }

        /// <summary>Gear it wears because it was given it, not the body's own.</summary>
        public static bool IsGiven(ItemDrop.ItemData it) { return it?.m_customData != null && it.m_customData.ContainsKey(GivenKey); }

        /// <summary>With "Companion gear" on, the gear a companion wore is worn again when it is next in charge.</summary>
        public static void RestoreWorn(ZNetView nview, Container bag, Humanoid humanoid, Vector3 position)
        {
            if (!On || nview == null || !nview.IsValid() || humanoid == null || ObjectDB.instance == null)
            {
                return;
            }
            Inventory worn = humanoid.GetInventory();
            foreach (string entry in nview.GetZDO().GetString(WornKey, "").Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string[] part = entry.Split(':');
                GameObject prefab = ObjectDB.instance.GetItemPrefab(part[0]);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null || worn.GetAllItems().Exists(i => IsGiven(i) && i.m_dropPrefab == prefab))
                {
                    continue;
                }
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_quality = part.Length > 1 && int.TryParse(part[1], out int quality) ? quality : 1;
                item.m_durability = part.Length > 2 && float.TryParse(part[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float durability) ? durability : item.m_durability;
                item.m_customData[GivenKey] = "1";
                if (worn.AddItem(item))
                {
                    humanoid.EquipItem(Added(worn, item), false);
                }
                else if (bag == null || !bag.GetInventory().AddItem(item))
                {
                    ItemDrop.DropItem(item, item.m_stack, position, Quaternion.identity);
                }
            }
        }

        /// <summary>The given gear it wears, kept in its ZDO as "prefab:quality:durability;...".</summary>
        public static void SaveWorn(ZNetView nview, Humanoid humanoid)
        {
            if (!On || nview == null || !nview.IsValid() || humanoid == null)
            {
                return;
            }
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            foreach (ItemDrop.ItemData item in humanoid.GetInventory().GetAllItems())
            {
                if (IsGiven(item) && item.m_equipped && item.m_dropPrefab != null)
                {
                    text.Append(item.m_dropPrefab.name).Append(':').Append(item.m_quality).Append(':')
                        .Append(item.m_durability.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)).Append(';');
                }
            }
            if (nview.GetZDO().GetString(WornKey, "") != text.ToString())
            {
                nview.GetZDO().Set(WornKey, text.ToString());
            }
        }

        /// <summary>
        /// With "Companion gear" on, a weapon or shield put in its bag goes in hand when that hand holds
        /// nothing it was given, and counts as given from then on.
        /// </summary>
        public static void SyncGear(Container bag, Humanoid humanoid)
        {
            if (!On || bag == null || humanoid == null || bag.GetInventory() == null)
            {
                return;
            }
            Inventory from = bag.GetInventory();
            Inventory worn = humanoid.GetInventory();
            foreach (ItemDrop.ItemData item in from.GetAllItems().ToArray())
            {
                if (!Wearable(item))
                {
                    continue;
                }
                ItemDrop.ItemData held = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? humanoid.LeftItem : humanoid.GetCurrentWeapon();
                if (IsGiven(held) || !worn.CanAddItem(item))
                {
                    continue;
                }
                from.RemoveItem(item);
                item.m_customData[GivenKey] = "1";
                worn.AddItem(item);
                humanoid.EquipItem(Added(worn, item), false);
            }
        }

        /// <summary>The copy of the item an inventory took in.</summary>
        private static ItemDrop.ItemData Added(Inventory inventory, ItemDrop.ItemData item)
        {
            return inventory.GetAllItems().FindLast(i => IsGiven(i) && !i.m_equipped && i.m_shared == item.m_shared);
        }

        /// <summary>A companion that wants food eats the best in its bag. True when it ate.</summary>
        public static bool TryEat(Character character, Container bag, Tameable tameable)
        {
            ZNetView view = character != null ? character.GetComponent<ZNetView>() : null;
            if (bag == null || view == null || !view.IsValid() || !CompanionFeeder.WantsFood(character, view.GetZDO()))
            {
                return false;
            }
            return CompanionFeeder.Eat(character, view, bag, CompanionSense.OwnerId(view));
        }

        // The bag's grid is the Container's own; nothing more is checked here.
        public static void ValidateGrid(Container bag) { }
    }
}
