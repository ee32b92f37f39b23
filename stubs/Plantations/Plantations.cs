// Stand-in for the Plantations mod (radamanto.Plantations), as 001_Groundwork reaches it: its plant
// table (PlantDefinitions.All, one PlantDefinition per forage it plants), a bool setting per plant
// that turns its own seed drop from the wild forage on, and the seed items it registers. Picking a
// listed forage while its drop is on drops one of its seeds.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Plantations
{
    /// <summary>One forage the mod plants: the wild pickable, its seed, its own piece and seedling.</summary>
    public sealed class PlantDefinition
    {
        public string VanillaPickable;
        public string SeedPrefab;
        public string PiecePrefab;
        public string SeedlingPrefab;
        /// <summary>Whether picking the wild forage drops this seed (the plant's setting).</summary>
        public Func<bool> VanillaSeedDropEnabled;

        internal ConfigEntry<bool> Setting;
    }

    public static class PlantDefinitions
    {
        public static PlantDefinition[] All = Array.Empty<PlantDefinition>();

        internal static PlantDefinition ForPickable(string name)
        {
            foreach (PlantDefinition plant in All)
                if (string.Equals(plant.VanillaPickable, name, StringComparison.OrdinalIgnoreCase)) return plant;
            return null;
        }
    }

    [BepInPlugin(Guid, "Plantations", "1.0.0")]
    public sealed class PlantationsPlugin : BaseUnityPlugin
    {
        public const string Guid = "radamanto.Plantations";
        private static readonly string[] Forage = { "Raspberry", "Blueberry", "Cloudberry" };
        private static GameObject prefabRoot;
        private static readonly Dictionary<string, GameObject> Seeds = new Dictionary<string, GameObject>();
        private Harmony harmony;

        private void Awake()
        {
            var plants = new List<PlantDefinition>();
            foreach (string name in Forage)
            {
                ConfigEntry<bool> setting = Config.Bind("Seeds", name + "VanillaSeedDrop", false,
                    "Picking wild " + name + " drops " + name + " seeds.");
                plants.Add(new PlantDefinition
                {
                    VanillaPickable = "Pickable_" + name,
                    SeedPrefab = "PL_Seed" + name,
                    PiecePrefab = "PL_Piece" + name,
                    SeedlingPrefab = "PL_Seedling" + name,
                    VanillaSeedDropEnabled = () => setting.Value,
                    Setting = setting,
                });
            }
            PlantDefinitions.All = plants.ToArray();
            harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(PlantationsPlugin).Assembly);
        }

        private void OnDestroy() => harmony?.UnpatchSelf();

        /// <summary>The seed items, cloned from the carrot seed once it can be found.</summary>
        private static void EnsureSeeds(Func<string, GameObject> find)
        {
            GameObject template = find("CarrotSeeds");
            if (template == null || template.GetComponent<ItemDrop>() == null) return;
            if (prefabRoot == null)
            {
                prefabRoot = new GameObject("Plantations prefabs");
                prefabRoot.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(prefabRoot);
            }
            foreach (PlantDefinition plant in PlantDefinitions.All)
            {
                if (Seeds.TryGetValue(plant.SeedPrefab, out GameObject made) && made != null) continue;
                GameObject seed = UnityEngine.Object.Instantiate(template, prefabRoot.transform, false);
                seed.name = plant.SeedPrefab;
                ItemDrop drop = seed.GetComponent<ItemDrop>();
                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                drop.m_itemData = new ItemDrop.ItemData
                {
                    m_dropPrefab = seed,
                    m_shared = new ItemDrop.ItemData.SharedData
                    {
                        m_name = "$item_" + plant.SeedPrefab.ToLowerInvariant(),
                        m_itemType = shared.m_itemType,
                        m_maxStackSize = shared.m_maxStackSize,
                        m_weight = shared.m_weight,
                    },
                };
                Seeds[plant.SeedPrefab] = seed;
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class RegisterInScene
        {
            private static void Prefix(ZNetScene __instance)
            {
                EnsureSeeds(name => __instance.m_prefabs.Find(p => p != null && p.name == name));
                foreach (GameObject seed in Seeds.Values)
                    if (!__instance.m_prefabs.Contains(seed)) __instance.m_prefabs.Add(seed);
            }
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        private static class RegisterInDatabase
        {
            private static void Postfix(ObjectDB __instance)
            {
                EnsureSeeds(__instance.GetItemPrefab);
                bool added = false;
                foreach (GameObject seed in Seeds.Values)
                    if (!__instance.m_items.Contains(seed)) { __instance.m_items.Add(seed); added = true; }
                if (added) __instance.UpdateRegisters();
            }
        }

        /// <summary>The wild forage's seed drop: picking a listed forage whose setting is on drops one seed.</summary>
        [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
        private static class VanillaSeedDrop
        {
            private static void Postfix(Pickable __instance, bool __result)
            {
                if (!__result) return;
                PlantDefinition plant = PlantDefinitions.ForPickable(Utils.GetPrefabName(__instance.gameObject));
                if (plant == null || !plant.VanillaSeedDropEnabled() || !Seeds.TryGetValue(plant.SeedPrefab, out GameObject seed)) return;
                __instance.Drop(seed, 1, 1);
            }
        }
    }
}
