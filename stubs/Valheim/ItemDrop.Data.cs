// Stand-in for the game's item data beyond the basics: the cheat mark, the world level it was made
// at, a tool's build pieces and durability drain, the icon, the tooltip, and setting a drop's stack.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    public void SetStack(int stack) => m_itemData.m_stack = Math.Max(1, Math.Min(stack, m_itemData.m_shared.m_maxStackSize));

    public partial class ItemData
    {
        public bool m_cheated;
        public int m_worldLevel;

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Math.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;

        public bool IsEquipable() => m_shared.m_itemType is ItemType.Tool or ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon
            or ItemType.TwoHandedWeaponLeft or ItemType.Bow or ItemType.Shield or ItemType.Torch or ItemType.Trinket;

        /// <summary>The item's name and description, then its weight and stack.</summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool appending)
        {
            StringBuilder text = new StringBuilder();
            if (!appending) text.Append(item.m_shared.m_name).Append('\n');
            text.Append(item.m_shared.m_description);
            text.Append("\n$item_weight: ").Append(item.m_shared.m_weight.ToString("0.0"));
            if (item.m_shared.m_maxStackSize > 1) text.Append("\n$item_stack: ").Append(stackOverride >= 0 ? stackOverride : item.m_stack).Append('/').Append(item.m_shared.m_maxStackSize);
            return text.ToString();
        }

        public partial class SharedData
        {
            public PieceTable m_buildPieces;
            public float m_useDurabilityDrain = 1f;
            public int m_variants;
        }
    }
}
