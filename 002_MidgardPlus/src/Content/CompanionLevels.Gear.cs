using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// "Companions keep their gear": what a companion carried and was given when it died is kept for its
    /// owner, once, instead of dropped, and the next companion the owner's horn of that kind calls has it back
    /// in its bag. The owner's machine keeps it with the player's own data.
    /// </summary>
    internal static partial class CompanionLevels
    {
        internal const string KeptRpc = "MidgardPlus_CompanionGearKept";
        private const string KeptKey = "MP_CompanionGear_";

        /// <summary>On the machine that owns the dead companion: its bag and the gear it was given, taken off it and sent to its owner.</summary>
        public static void SaveGear(ZNetView nview, Container bag, Humanoid humanoid)
        {
            if (nview == null || !nview.IsValid())
            {
                return;
            }
            ZDO zdo = nview.GetZDO();
            StringBuilder kept = new StringBuilder();
            Inventory inventory = bag != null ? bag.GetInventory() : null;
            if (inventory != null)
            {
                foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToArray())
                {
                    Write(kept, item);
                    inventory.RemoveItem(item);
                }
            }
            Inventory worn = humanoid != null ? humanoid.GetInventory() : null;
            if (worn != null)
            {
                foreach (ItemDrop.ItemData item in worn.GetAllItems().FindAll(CompanionGear.IsGiven))
                {
                    humanoid.UnequipItem(item);
                    worn.RemoveItem(item);
                    Write(kept, item);
                }
            }
            if (kept.Length == 0)
            {
                return;
            }
            string role = zdo.GetInt("MP_CompanionRole", 0).ToString(CultureInfo.InvariantCulture);
            Player owner = Player.m_localPlayer;
            if (owner != null && owner.GetPlayerName() == zdo.GetString("MP_Owner", ""))
            {
                Keep(owner, role, kept.ToString());
            }
            else if (ZRoutedRpc.instance != null)
            {
                ZPackage package = new ZPackage();
                package.Write(role);
                package.Write(kept.ToString());
                ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetLong("MP_OwnerId", 0L), KeptRpc, package);
            }
        }

        /// <summary>The owner's machine: the gear of its fallen companion, kept with the player.</summary>
        internal static void OnKept(long sender, ZPackage package)
        {
            if (Player.m_localPlayer != null)
            {
                Keep(Player.m_localPlayer, package.ReadString(), package.ReadString());
            }
        }

        /// <summary>A companion just called by its owner: the gear kept from the last one of its kind goes into its bag.</summary>
        internal static void GiveKept(Player owner, Role role, Character body)
        {
            string key = KeptKey + ((int)role).ToString(CultureInfo.InvariantCulture);
            Container bag = body != null ? body.GetComponent<Container>() : null;
            if (owner == null || bag == null || ObjectDB.instance == null || !owner.m_customData.TryGetValue(key, out string kept))
            {
                return;
            }
            owner.m_customData.Remove(key);
            foreach (string entry in kept.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string[] part = entry.Split(':');
                GameObject prefab = ObjectDB.instance.GetItemPrefab(part[0]);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null || part.Length < 4)
                {
                    continue;
                }
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = int.Parse(part[1], CultureInfo.InvariantCulture);
                item.m_quality = int.Parse(part[2], CultureInfo.InvariantCulture);
                item.m_durability = float.Parse(part[3], CultureInfo.InvariantCulture);
                if (!bag.GetInventory().AddItem(item))
                {
                    ItemDrop.DropItem(item, item.m_stack, body.transform.position + Vector3.up * 0.5f, Quaternion.identity);
                }
            }
        }

        private static void Keep(Player owner, string role, string kept)
        {
            string key = KeptKey + role;
            owner.m_customData[key] = owner.m_customData.TryGetValue(key, out string before) ? before + kept : kept;
            Plugin.Log.LogInfo(owner.GetPlayerName() + "'s fallen companion's gear is kept for the next one called.");
        }

        // prefab:stack:quality:durability;
        private static void Write(StringBuilder kept, ItemDrop.ItemData item)
        {
            if (item?.m_dropPrefab == null)
            {
                return;
            }
            kept.Append(item.m_dropPrefab.name).Append(':').Append(item.m_stack.ToString(CultureInfo.InvariantCulture)).Append(':')
                .Append(item.m_quality.ToString(CultureInfo.InvariantCulture)).Append(':')
                .Append(item.m_durability.ToString("0.###", CultureInfo.InvariantCulture)).Append(';');
        }
    }
}
