using System.Collections;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>The test pilot's hands: the local player, what it spawns, gives, heals and strikes with.</summary>
    internal static partial class PilotKit
    {
        public static void Remove(GameObject go) { if (go != null) ZNetScene.instance?.Destroy(go); }

        public static Player Me => Player.m_localPlayer;

        /// <summary>A shown text without its rich-text tags.</summary>
        public static string Plain(string text) => text == null ? "" : Regex.Replace(text, "<[^>]*>", "");

        /// <summary>A networked copy of a prefab at the spot; null when the game has no such prefab.</summary>
        public static GameObject Spawn(string prefab, Vector3 at)
        {
            GameObject source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            return source != null ? Object.Instantiate(source, at, Quaternion.identity) : null;
        }

        public static IEnumerator Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                yield return null;
            }
        }

        public static void Heal(Player who) => who?.Heal(who.GetMaxHealth(), false);

        public static void Give(string item, int count) => Me?.GetInventory().AddItem(item, count, 1, 0, 0L, "", false, false);

        public static void ClearBag()
        {
            Inventory bag = Me?.GetInventory();
            foreach (ItemDrop.ItemData item in bag?.GetAllItems().ToList() ?? new System.Collections.Generic.List<ItemDrop.ItemData>())
            {
                bag.RemoveItem(item);
            }
        }

        /// <summary>A hit of plain damage from the attacker.</summary>
        public static HitData Hit(Character attacker, float damage, float push, HitData.HitType type)
        {
            HitData hit = new HitData { m_pushForce = push, m_hitType = type };
            hit.m_damage.m_damage = damage;
            hit.SetAttacker(attacker);
            return hit;
        }
    }
}
