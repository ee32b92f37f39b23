using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Flashbangs: a thrown bomb (MP_Flashbang) that does no harm but goes off in a flash where it lands,
    /// dazing every creature around it for a while (bosses only with "Flashbang dazes bosses"). A dazed
    /// creature stands still and forgets its target.
    /// </summary>
    internal static partial class Flashbang
    {
        internal const string ItemName = "MP_Flashbang";
        internal const string ProjectileName = "MP_Flashbang_projectile";
        /// <summary>The game's bomb the flashbang is made from.</summary>
        private const string BaseItem = "BombOoze";
        /// <summary>How far the flash reaches at strength 1, in metres.</summary>
        private const float Reach = 8f;

        public static Synced<bool> Enabled;
        public static Synced<float> Strength;
        public static Synced<float> DazeSeconds;
        public static Synced<bool> DazesBosses;

        /// <summary>Each dazed creature and the time its daze ends.</summary>
        private static readonly Dictionary<Character, float> Dazed = new Dictionary<Character, float>();

        public static bool IsFlashbang(Projectile instance)
        {
            return instance != null && Enabled != null && Enabled.Value && Utils.GetPrefabName(instance.gameObject) == ProjectileName;
        }

        /// <summary>Whether the creature is dazed by a flash right now.</summary>
        public static bool IsDazed(Character character)
        {
            return character != null && Dazed.TryGetValue(character, out float until) && until > Time.time;
        }

        /// <summary>The flash: every creature within the reach is dazed; the player is told.</summary>
        public static void Landed(Vector3 hitPoint)
        {
            float strength = Mathf.Max(0f, Strength != null ? Strength.Value : 1f);
            float seconds = Mathf.Max(0f, DazeSeconds != null ? DazeSeconds.Value : 5f);
            float reach = Reach * strength;
            int dazed = 0;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead() || character is Player) continue;
                if (character.IsBoss() && (DazesBosses == null || !DazesBosses.Value)) continue;
                if (Vector3.Distance(character.transform.position, hitPoint) > reach) continue;
                Dazed[character] = Time.time + seconds;
                Hold(character);
                dazed++;
            }
            Player me = Player.m_localPlayer;
            if (me != null && Vector3.Distance(me.transform.position, hitPoint) <= reach)
            {
                me.Message(MessageHud.MessageType.Center, Loc.T("flashbang_flash"));
            }
            Plugin.Detail("Flashbang went off at " + hitPoint + ": " + dazed + " dazed for " + seconds + " s.");
        }

        /// <summary>Makes the flashbang from the game's bomb: same throw, its own projectile.</summary>
        public static void Register()
        {
            if (PrefabManager.Instance.GetPrefab(ItemName) != null) return;
            GameObject source = PrefabManager.Instance.GetPrefab(BaseItem);
            ItemDrop sourceDrop = source != null ? source.GetComponent<ItemDrop>() : null;
            GameObject thrown = sourceDrop != null ? sourceDrop.m_itemData.m_shared.m_attack?.m_attackProjectile : null;
            if (thrown == null)
            {
                Plugin.Log.LogWarning("Could not find the game's " + BaseItem + " to make the flashbang from, so flashbangs are left out.");
                return;
            }
            GameObject projectile = PrefabManager.Instance.CreateClonedPrefab(ProjectileName, thrown);
            GameObject item = PrefabManager.Instance.CreateClonedPrefab(ItemName, source);
            ItemDrop drop = item.GetComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = Loc.Token("flashbang_name");
            drop.m_itemData.m_shared.m_description = Loc.Token("flashbang_desc");
            drop.m_itemData.m_shared.m_attack.m_attackProjectile = projectile;
            drop.m_itemData.m_dropPrefab = item;
            if (!ItemManager.Instance.AddItem(new CustomItem(item, false, new ItemConfig())))
                Plugin.Log.LogWarning("The flashbang could not be added to the game's item list.");
        }

        /// <summary>Keeps dazed creatures still until their daze ends.</summary>
        public static void Tick()
        {
            if (Dazed.Count == 0) return;
            List<Character> over = null;
            foreach (KeyValuePair<Character, float> entry in Dazed)
            {
                if (entry.Key == null || entry.Value <= Time.time) (over ??= new List<Character>()).Add(entry.Key);
                else Hold(entry.Key);
            }
            if (over != null) foreach (Character done in over) Dazed.Remove(done);
        }

        private static void Hold(Character character)
        {
            MonsterAI ai = character.GetComponent<MonsterAI>();
            if (ai != null) ai.StopMoving();
        }
    }
}
