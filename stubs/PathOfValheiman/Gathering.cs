// Stand-in for the Path of Valheiman mod (treextr.pathofvalheiman): gathering. Picking a standing
// forage also picks the standing ones within MassPickupRadius; with Cuttings, a harvest gives a
// cutting (the forage's seed) at the cuttings.chance tunable; AirHarvest picks around the player.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class Gathering
    {
        private static readonly StatSet Local = new StatSet();

        /// <summary>True while a range pickup picks the forage around the first one.</summary>
        public static bool massPicking;

        /// <summary>The local player's stats.</summary>
        public static StatSet S
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => Local;
        }

        /// <summary>Drops amount of item at the position (the source's, when none is given).</summary>
        public static void BonusDrop(Player player, GameObject item, Pickable source, int amount, Vector3? at, bool notify)
        {
            Vector3 position = at ?? source.transform.position + Vector3.up * 0.5f;
            GameObject drop = UnityEngine.Object.Instantiate(item, position, Quaternion.identity);
            drop.GetComponent<ItemDrop>()?.SetStack(amount);
            Plugin.Log.LogInfo("Bonus drop: " + amount + " " + item.name + " from " + Utils.GetPrefabName(source.gameObject));
            if (notify) player.Message(MessageHud.MessageType.TopLeft, "+" + amount + " " + item.name);
        }

        internal static void PickAround(Player player, Pickable first, float radius)
        {
            if (radius <= 0f) return;
            massPicking = true;
            try
            {
                foreach (Pickable other in UnityEngine.Object.FindObjectsOfType<Pickable>())
                    if (other != first && !other.GetPicked() && Vector3.Distance(other.transform.position, first.transform.position) <= radius)
                        other.Interact(player, false, false);
            }
            finally { massPicking = false; }
        }

        [HarmonyPatch(typeof(Pickable), nameof(global::Pickable.Interact))]
        public static class Pickable_Interact
        {
            /// <summary>Whether the forage was standing before the pick.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Prefix(global::Pickable __instance, ref bool __state)
            {
                __state = !__instance.GetPicked();
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(global::Pickable __instance, Humanoid character, bool __state)
            {
                Player player = character as Player;
                if (player == null || player != Player.m_localPlayer) return;
                StatSet stats = S;
                if (stats == null) return;
                if (__state && !massPicking) PickAround(player, __instance, stats.Get(Stat.MassPickupRadius));
                if (stats.Has(Stat.Cuttings) && Random.value < Tunables.Of("cuttings.chance"))
                {
                    if (__instance.m_itemPrefab != null && __state)
                    {
                        GameObject seed = CraftItems.SeedFor(__instance.m_itemPrefab.name);
                        if (seed != null) BonusDrop(player, seed, __instance, 1, null, true);
                    }
                }
            }
        }
    }

    /// <summary>With AirHarvest, the standing forage within that many metres of the player is picked.</summary>
    public static class AirHarvest
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Tick()
        {
            Player player = Player.m_localPlayer;
            float radius = Gathering.S.Get(Stat.AirHarvest);
            if (player == null || radius <= 0f) return;
            foreach (Pickable pickable in Object.FindObjectsOfType<Pickable>())
                if (!pickable.GetPicked() && pickable.m_respawnTimeMinutes > 0f
                    && Vector3.Distance(pickable.transform.position, player.transform.position) <= radius)
                    pickable.Interact(player, false, false);
        }
    }

    /// <summary>The tree's crafted items: a cutting per forage produce, cloned from the carrot seed.</summary>
    public static class CraftItems
    {
        private static readonly string[] Produce = { "Raspberry", "Blueberries", "Cloudberry", "Thistle", "Dandelion", "Mushroom", "Carrot" };
        private static readonly Dictionary<string, GameObject> Cuttings = new Dictionary<string, GameObject>();
        private static GameObject root;

        /// <summary>The cutting of a produce item, or null for a produce without one.</summary>
        public static GameObject SeedFor(string produce) =>
            produce != null && Cuttings.TryGetValue(produce, out GameObject cutting) ? cutting : null;

        internal static IEnumerable<GameObject> All => Cuttings.Values;

        internal static void Ensure(GameObject template)
        {
            if (template == null || template.GetComponent<ItemDrop>() == null) return;
            if (root == null)
            {
                root = new GameObject("Path of Valheiman prefabs");
                root.SetActive(false);
                Object.DontDestroyOnLoad(root);
            }
            foreach (string produce in Produce)
            {
                if (Cuttings.TryGetValue(produce, out GameObject made) && made != null) continue;
                GameObject cutting = Object.Instantiate(template, root.transform, false);
                cutting.name = "PoV_Cutting" + produce;
                ItemDrop drop = cutting.GetComponent<ItemDrop>();
                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                drop.m_itemData = new ItemDrop.ItemData
                {
                    m_dropPrefab = cutting,
                    m_shared = new ItemDrop.ItemData.SharedData
                    {
                        m_name = "$item_pov_cutting_" + produce.ToLowerInvariant(),
                        m_itemType = shared.m_itemType,
                        m_maxStackSize = shared.m_maxStackSize,
                        m_weight = shared.m_weight,
                    },
                };
                Cuttings[produce] = cutting;
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class RegisterInScene
        {
            private static void Prefix(ZNetScene __instance)
            {
                Ensure(__instance.m_prefabs.Find(p => p != null && p.name == "CarrotSeeds"));
                foreach (GameObject cutting in Cuttings.Values)
                    if (!__instance.m_prefabs.Contains(cutting)) __instance.m_prefabs.Add(cutting);
            }
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        private static class RegisterInDatabase
        {
            private static void Postfix(ObjectDB __instance)
            {
                Ensure(__instance.GetItemPrefab("CarrotSeeds"));
                bool added = false;
                foreach (GameObject cutting in Cuttings.Values)
                    if (!__instance.m_items.Contains(cutting)) { __instance.m_items.Add(cutting); added = true; }
                if (added) __instance.UpdateRegisters();
            }
        }
    }
}
