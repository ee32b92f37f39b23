using System.Collections.Generic;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Hrodvitnir's blood draw: with no ammunition of type <see cref="Ammo"/> carried the bow looses its own shaft and takes
    /// <see cref="Cost"/> health for it. Switched by the server setting "Hrodvitnir draws blood".
    /// </summary>
    internal partial class BloodDraw
    {
        internal static Synced<bool> OnSetting;

        public string Ammo = "$ammo_arrows";
        public float Cost = 4f;

        public static bool On => OnSetting == null || OnSetting.Value;

        /// <summary>Whether the player carries any ammunition of the type the bow asks for.</summary>
        public bool Carrying(Player player)
        {
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (inventory == null || string.IsNullOrEmpty(Ammo))
            {
                return false;
            }
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item?.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && item.m_shared.m_ammoType == Ammo)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
