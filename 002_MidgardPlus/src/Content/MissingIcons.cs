using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>Prefabs that have no icon to show.</summary>
    internal static class MissingIcons
    {
        private static readonly string[] AttackWords = { "attack", "_bite", "_claw", "_slam", "_spit", "_punch", "_stomp", "_taunt", "_sweep", "_shoot", "_breath", "_projectile" };

        /// <summary>A creature's own attack: an item with no icon, named for an attack, which no player ever holds.</summary>
        public static bool IsCreatureWeapon(GameObject prefab)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return false;
            Sprite[] icons = drop.m_itemData.m_shared.m_icons;
            if (icons != null && icons.Length > 0 && icons[0] != null) return false;
            string name = prefab.name.ToLowerInvariant();
            foreach (string word in AttackWords)
            {
                if (name.Contains(word)) return true;
            }
            return false;
        }
    }
}
