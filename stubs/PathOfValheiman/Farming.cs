// Stand-in for the Path of Valheiman mod (treextr.pathofvalheiman): farming and planting. GrowSpeed
// shortens a plant's grow time; WildRegrowth backdates a picked wild forage's picked time so it
// regrows sooner; Replant sets a picked crop's sapling again for one of its seeds; the Bed Watch
// hover shows a healthy plant's remaining growth; MassPlant plants the free spots around a planted
// crop; wild sowing puts the sowing pieces (one per forage, costing one of its produce) into the
// cultivator's table while it is on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class Farming
    {
        [HarmonyPatch(typeof(Plant), nameof(Plant.GetGrowTime))]
        public static class Plant_GetGrowTime
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Plant __instance, ref float __result)
            {
                __result /= Gathering.S.Apply(Stat.GrowSpeed, 1f);
            }
        }

        [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
        public static class Pickable_Interact_Wild
        {
            /// <summary>After a pick: the picked time moves back so a regrowth that is WildRegrowth times faster is due.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Pickable __instance, Humanoid character, bool __result)
            {
                if (!__result || !(character is Player player) || player != Player.m_localPlayer || !(__instance.m_respawnTimeMinutes > 0f)) return;
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) return;
                float multiplier = Gathering.S.Apply(Stat.WildRegrowth, 1f);
                if (!(multiplier > 1f)) return;
                long backdate = (long)(__instance.m_respawnTimeMinutes * 60.0 * (1.0 - 1.0 / multiplier) * TimeSpan.TicksPerSecond);
                long changed = ZNet.instance.GetTime().Ticks - backdate;
                view.GetZDO().Set(ZDOVars.s_pickedTime, changed);
            }
        }
    }

    public static class CraftFarmer
    {
        /// <summary>Sets the sapling that grows into the picked crop again, for one seed from the player's bag.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Replant(Pickable pickable, Player player)
        {
            if (pickable == null || player == null || ZNetScene.instance == null) return;
            string crop = Utils.GetPrefabName(pickable.gameObject);
            GameObject sapling = ZNetScene.instance.m_prefabs.FirstOrDefault(p => p != null && p.GetComponent<Plant>() != null
                && p.GetComponent<Piece>() != null && p.GetComponent<Plant>().m_grownPrefabs.Any(g => g != null && g.name == crop));
            if (sapling == null) return;
            Piece piece = sapling.GetComponent<Piece>();
            if (!player.HaveRequirements(piece, Player.RequirementMode.CanBuild)) return;
            Vector3 position = pickable.transform.position;
            Quaternion rotation = pickable.transform.rotation;
            ZNetView view = pickable.GetComponent<ZNetView>();
            if (view != null && view.IsValid()) { view.ClaimOwnership(); view.Destroy(); }
            if (player.PlacePiece(piece, position, rotation, false, true) && !player.NoCostCheat())
                player.ConsumeResources(piece.m_resources, 0, -1, 1);
        }

        [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
        public static class Pickable_Replant
        {
            public static void Postfix(Pickable __instance, Humanoid character, bool __result)
            {
                if (__result && character is Player player && player == Player.m_localPlayer && Gathering.S.Has(Stat.Replant)
                    && !(__instance.m_respawnTimeMinutes > 0f))
                    Replant(__instance, player);
            }
        }

        [HarmonyPatch(typeof(Plant), nameof(Plant.GetHoverText))]
        public static class Plant_Hover
        {
            /// <summary>The Bed Watch timer: a healthy plant's remaining growth, in whole minutes and seconds.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Plant __instance, ref string __result)
            {
                if (__instance.GetStatus() != Plant.Status.Healthy) return;
                double remaining = __instance.GetGrowTime() - __instance.TimeSincePlanted();
                if (remaining < 0.0) remaining = 0.0;
                __result += "\nBed Watch: " + (int)(remaining / 60.0) + "m " + (int)(remaining % 60.0) + "s";
            }
        }
    }

    public static class MassPlant
    {
        private static bool planting;

        /// <summary>Whether the local player may mass plant (the MassPlant node).</summary>
        public static bool Allowed
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => Gathering.S.Has(Stat.MassPlant);
        }

        /// <summary>A spot in the plant's biome with no other plant within its grow radius.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Free(Plant plant, Vector3 position)
        {
            if ((Heightmap.FindBiome(position) & plant.m_biome) == 0) return false;
            float radius = Math.Max(0.5f, plant.m_growRadius);
            return !UnityEngine.Object.FindObjectsOfType<Plant>().Any(other => other != null
                && other.GetComponent<ZNetView>() != null && other.GetComponent<ZNetView>().GetZDO() != null
                && Vector3.Distance(other.transform.position, position) < radius);
        }

        /// <summary>After a crop is placed: the free spots of the 3×3 grid around it are planted too, each paid for.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
        public static class Player_PlacePiece
        {
            public static void Postfix(Player __instance, Piece piece, Vector3 pos, Quaternion rot, bool __result)
            {
                if (!__result || planting || __instance != Player.m_localPlayer || piece == null) return;
                Plant plant = piece.GetComponent<Plant>();
                if (plant == null || !Allowed) return;
                float step = Math.Max(1f, plant.m_growRadius * 2f);
                planting = true;
                try
                {
                    for (int x = -1; x <= 1; x++)
                        for (int z = -1; z <= 1; z++)
                        {
                            if (x == 0 && z == 0) continue;
                            Vector3 spot = pos + new Vector3(x * step, 0f, z * step);
                            if (!Free(plant, spot) || !__instance.HaveRequirements(piece, Player.RequirementMode.CanBuild)) continue;
                            if (__instance.PlacePiece(piece, spot, rot, false, true) && !__instance.NoCostCheat())
                                __instance.ConsumeResources(piece.m_resources, 0, -1, 1);
                        }
                }
                finally { planting = false; }
            }
        }
    }

    public static class WildSowing
    {
        /// <summary>Whether the sowing pieces are in the cultivator's table.</summary>
        public static bool inTable;
        private static PieceTable table;
        private static readonly string[] Forage = { "Pickable_Raspberry", "Pickable_Blueberry", "Pickable_Thistle", "Pickable_Dandelion", "Pickable_Mushroom" };
        private static readonly List<GameObject> Pieces = new List<GameObject>();
        private static GameObject root;

        /// <summary>Puts the sowing pieces into the cultivator's table while wild sowing is on, and takes them out when it is off.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Sync()
        {
            PieceTable current = CultivatorTable();
            if (current != table) { table = current; inTable = false; }
            if (table == null) return;
            bool wanted = Plugin.WildSowingEnabled.Value;
            if (wanted == inTable) return;
            foreach (GameObject piece in Pieces)
            {
                if (wanted) { if (!table.m_pieces.Contains(piece)) table.m_pieces.Add(piece); }
                else table.m_pieces.Remove(piece);
            }
            inTable = wanted;
        }

        private static PieceTable CultivatorTable()
        {
            GameObject tool = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Cultivator") : null;
            ItemDrop drop = tool != null ? tool.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
        }

        /// <summary>One sowing piece per forage the scene has: a copy of the forage that costs one of its produce.</summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class MakePieces
        {
            private static void Prefix(ZNetScene __instance)
            {
                if (root == null)
                {
                    root = new GameObject("Path of Valheiman sowing pieces");
                    root.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(root);
                }
                foreach (string name in Forage)
                {
                    string pieceName = "PoV_Sow_" + name.Substring("Pickable_".Length);
                    GameObject made = Pieces.FirstOrDefault(p => p != null && p.name == pieceName);
                    if (made == null)
                    {
                        GameObject forage = __instance.m_prefabs.FirstOrDefault(p => p != null && p.name == name);
                        Pickable pickable = forage != null ? forage.GetComponent<Pickable>() : null;
                        ItemDrop produce = pickable != null && pickable.m_itemPrefab != null ? pickable.m_itemPrefab.GetComponent<ItemDrop>() : null;
                        if (produce == null) continue;
                        made = UnityEngine.Object.Instantiate(forage, root.transform, false);
                        made.name = pieceName;
                        Piece piece = made.GetComponent<Piece>() ?? made.AddComponent<Piece>();
                        piece.m_name = "$pov_sow_" + name.Substring("Pickable_".Length).ToLowerInvariant();
                        piece.m_resources = new[] { new Piece.Requirement { m_resItem = produce, m_amount = 1, m_recover = false } };
                        Pieces.Add(made);
                    }
                    if (!__instance.m_prefabs.Contains(made)) __instance.m_prefabs.Add(made);
                }
            }
        }
    }
}
