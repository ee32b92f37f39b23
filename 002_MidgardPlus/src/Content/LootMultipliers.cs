using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Scales what animals and bosses drop when they die, the stacks of chests the world made the first time they
    /// fill, and the ore and scrap that deposits and rocks give.
    /// </summary>
    [HarmonyPatch]
    internal static partial class LootMultipliers
    {
        public static Synced<float> AnimalLoot;
        public static Synced<float> BossLoot;
        public static Synced<float> ChestLoot;
        public static Synced<float> OreYield;

        private static float Of(Synced<float> setting) => setting != null ? Mathf.Max(0f, setting.Value) : 1f;

        /// <summary>An animal: the game's own animals and every creature that can be tamed (boar, wolves, lox ...).</summary>
        private static bool IsAnimal(Character body) => body.GetFaction() == Character.Faction.AnimalsVeg || body.GetComponent<Tameable>() != null;

        /// <summary>Ore and scrap by the part's reading of an item's name (copper, tin, iron, silver, black metal and flametal).</summary>
        internal static bool IsOre(string prefab) => prefab.EndsWith("Ore") || prefab.EndsWith("OreNew") || prefab.EndsWith("Scrap");

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        private static void ScaleCreatureLoot(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            Character body = __instance != null ? __instance.GetComponent<Character>() : null;
            if (body == null || __result == null || body.IsPlayer())
            {
                return;
            }
            float by = body.IsBoss() ? Of(BossLoot) : IsAnimal(body) ? Of(AnimalLoot) : 1f;
            if (by == 1f)
            {
                return;
            }
            for (int i = __result.Count - 1; i >= 0; i--)
            {
                int amount = Mathf.RoundToInt(__result[i].Value * by);
                if (amount > 0) __result[i] = new KeyValuePair<GameObject, int>(__result[i].Key, amount);
                else __result.RemoveAt(i);
            }
        }

        /// <summary>Only stacks are scaled, between one and a full stack, so gear stays one of each.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Container), "AddDefaultItems")]
        private static void ScaleChestLoot(Container __instance)
        {
            float by = Of(ChestLoot);
            if (by == 1f || __instance == null)
            {
                return;
            }
            foreach (ItemDrop.ItemData item in __instance.GetInventory().GetAllItems())
            {
                if (item.m_shared.m_maxStackSize > 1)
                {
                    item.m_stack = Mathf.Clamp(Mathf.RoundToInt(item.m_stack * by), 1, item.m_shared.m_maxStackSize);
                }
            }
        }

        /// <summary>A rock's or deposit's roll: each ore or scrap it gives, scaled and rounded; wood, stone and the rest stay.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(DropTable), "GetDropList", new System.Type[0])]
        private static void ScaleOre(List<GameObject> __result)
        {
            float by = Of(OreYield);
            if (by == 1f || __result == null)
            {
                return;
            }
            Dictionary<GameObject, int> ore = new Dictionary<GameObject, int>();
            foreach (GameObject item in __result)
            {
                if (item != null && IsOre(item.name)) ore[item] = ore.TryGetValue(item, out int n) ? n + 1 : 1;
            }
            foreach (KeyValuePair<GameObject, int> kind in ore)
            {
                __result.RemoveAll(item => item == kind.Key);
                for (int i = Mathf.RoundToInt(kind.Value * by); i > 0; i--) __result.Add(kind.Key);
            }
        }
    }
}
