// Test helper for tests/GroundworkFarmingCompatTests.cs: the CompatDriver's scenarios
// (Path of Valheiman's wild regrowth and hive rates, planting paid through CraftFrom).
using System;
using System.Collections;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace CompatDriver
{
    public sealed partial class Driver
    {
        /// <summary>pov-regrowth: a wild pick stores PoV's regrowth rate, and the forage comes back that much sooner.</summary>
        private static IEnumerator WildRegrowth()
        {
            const string pov = "treextr.pathofvalheiman";
            Player player = Player.m_localPlayer;
            Vector3 at = player.transform.position + Vector3.forward * 2f;
            // A world some hours old, so the picks can lie hours back.
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 5 * 3600);
            Setting(pov, "Tree", "WildRegrowth", 0.5f);
            Pickable fast = Spawn<Pickable>("Pickable_Blueberry", at);
            Pickable plain = Spawn<Pickable>("Pickable_Blueberry", at + Vector3.right * 10f);
            yield return null;
            fast.Interact(player, false, false);
            Setting(pov, "Tree", "WildRegrowth", 0f);
            plain.Interact(player, false, false);
            yield return null;
            int rateKey = "Groundwork_PoVRespawnRate".GetStableHashCode();
            Report("rate", fast.GetComponent<ZNetView>().GetZDO().GetFloat(rateKey, 1f));
            object[] timing = { fast, null };
            AccessTools.Method(Groundwork("FarmingSkillSystem"), "TryGetPickableRespawnTiming").Invoke(null, timing);
            Report("remaining_s", Math.Round((float)AccessTools.Field(timing[1].GetType(), "RemainingSeconds").GetValue(timing[1]) / 100f) * 100f);
            // Both were picked 4 of their 5 respawn hours ago: the one picked at rate 1.5 is due (3h20m), the other is not.
            foreach (Pickable pickable in new[] { fast, plain })
            {
                long picked = ZNet.instance.GetTime().AddHours(-4).Ticks;
                pickable.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_pickedTime, picked);
                AccessTools.FieldRefAccess<Pickable, long>("m_pickedTime")(pickable) = picked;
                pickable.UpdateRespawn();
            }
            Report("fast.picked", fast.GetPicked());
            Report("plain.picked", plain.GetPicked());
            Report("rate.after", fast.GetComponent<ZNetView>().GetZDO().GetFloat(rateKey, 1f));
        }

        /// <summary>pov-hives: with PoV's hive stats, a hive holds and makes honey at the rates Groundwork reads from them.</summary>
        private static IEnumerator HiveRates()
        {
            const string pov = "treextr.pathofvalheiman";
            Setting(pov, "Tree", "HiveCapacity", 2f);
            Setting(pov, "Tree", "HiveSpeed", 0.2f);
            GameObject hiveGo = new GameObject("Beehive");
            hiveGo.transform.position = Player.m_localPlayer.transform.position + Vector3.right * 20f;
            hiveGo.AddComponent<ZNetView>();
            Beehive hive = hiveGo.AddComponent<Beehive>();
            yield return null;
            ZDO zdo = hive.GetComponent<ZNetView>().GetZDO();
            Report("biome", Heightmap.FindBiome(hive.transform.position));
            Report("speed", Math.Round((float)Call(Groundwork("PathOfValheimanCompatSystem"), "HiveSpeedMultiplier", hive), 3));
            // 50 s at 20 s a honey, 1.3 times as fast: 3 honey (2 at the hive's own speed).
            zdo.Set("product".GetStableHashCode(), 0f);
            zdo.Set("lastTime".GetStableHashCode(), ZNet.instance.GetTime().AddSeconds(-50).Ticks);
            hive.UpdateBees();
            Report("honey.50s", hive.GetHoneyLevel());
            // Much longer: full at the raised capacity of 6 (4 of its own).
            zdo.Set("lastTime".GetStableHashCode(), ZNet.instance.GetTime().AddSeconds(-500).Ticks);
            hive.UpdateBees();
            Report("honey.full", hive.GetHoneyLevel());
            Report("hover", hive.GetHoverText());
            Report("own.capacity", hive.m_maxHoney);
        }

        /// <summary>craftfrom-plant: with no seed in the bag and one in a chest nearby, the cultivator plants and the chest pays.</summary>
        private static IEnumerator PlantFromChest()
        {
            Player player = Player.m_localPlayer;
            Bag("CarrotSeeds", 0);
            Bag("GW_SeedRaspberry", 0);
            Container chest = Chest(player.transform.position + Vector3.right * 3f, "CarrotSeeds", 1);
            chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("GW_SeedRaspberry"), 1);
            PieceTable cultivator = Table("Cultivator");
            player.SetPlaceMode(cultivator);
            player.SetSelectedPiece(cultivator.m_pieces.FindIndex(p => p.name == "sapling_carrot"));
            yield return null;
            GameObject ghost = Traverse.Create(player).Field<GameObject>("m_placementGhost").Value;
            int plants = UnityEngine.Object.FindObjectsOfType<Plant>().Count(p => p.GetComponent<ZNetView>().GetZDO() != null);
            Report("carrot.placed", player.TryPlacePiece(player.GetSelectedPiece()));
            Report("carrot.plants", UnityEngine.Object.FindObjectsOfType<Plant>().Count(p => p.GetComponent<ZNetView>().GetZDO() != null) - plants);
            Report("carrot.chest", chest.GetInventory().CountItems(Item("CarrotSeeds").m_itemData.m_shared.m_name, -1, true));
            Report("ghost.rebuilt", Traverse.Create(player).Field<GameObject>("m_placementGhost").Value != ghost);
            // The chest is empty now: the next click plants nothing.
            Report("carrot.again", player.TryPlacePiece(player.GetSelectedPiece()));

            // A forage: planted for the chest's seed, and marked to give that seed back when uprooted.
            player.transform.position += Vector3.right * 2f;
            player.SetSelectedPiece(cultivator.m_pieces.FindIndex(p => p.name == "Pickable_Raspberry"));
            yield return null;
            Report("raspberry.placed", player.TryPlacePiece(player.GetSelectedPiece()));
            Pickable planted = UnityEngine.Object.FindObjectsOfType<Pickable>().FirstOrDefault(p => Utils.GetPrefabName(p.gameObject) == "Pickable_Raspberry"
                && p.GetComponent<ZNetView>().GetZDO() != null && Vector3.Distance(p.transform.position, player.transform.position + player.transform.forward * 2f) < 0.5f);
            Report("raspberry.paid_seed", planted != null && planted.GetComponent<ZNetView>().GetZDO().GetInt("Groundwork.Cultivation.PaidSeed".GetStableHashCode()) == "GW_SeedRaspberry".GetStableHashCode());
            Report("raspberry.chest", chest.GetInventory().CountItems(Item("GW_SeedRaspberry").m_itemData.m_shared.m_name, -1, true));

            // Path of Valheiman's replant of a harvested crop is the player's planting too: its seed comes from the chest.
            const string pov = "treextr.pathofvalheiman";
            if (!Chainloader.PluginInfos.ContainsKey(pov)) yield break;
            player.SetPlaceMode(null);
            Setting(pov, "Tree", "Replant", 1f);
            chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("CarrotSeeds"), 1);
            Pickable crop = Spawn<Pickable>("Pickable_Carrot", player.transform.position + Vector3.left * 10f);
            yield return null;
            int saplings = UnityEngine.Object.FindObjectsOfType<Plant>().Count(p => p.GetComponent<ZNetView>().GetZDO() != null);
            crop.Interact(player, false, false);
            yield return null;
            Report("replant.saplings", UnityEngine.Object.FindObjectsOfType<Plant>().Count(p => p.GetComponent<ZNetView>().GetZDO() != null) - saplings);
            Report("replant.chest", chest.GetInventory().CountItems(Item("CarrotSeeds").m_itemData.m_shared.m_name, -1, true));
        }
    }
}
