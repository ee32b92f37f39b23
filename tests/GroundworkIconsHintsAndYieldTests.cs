// 001_Groundwork in this process, as the host loads it: the cultivation piece
// icons, the crop hover hints and the growth YAML's bonus yield.
using System;
using System.Linq;
using Groundwork;
using UnityEngine;
using Xunit;

namespace Tests
{
    public partial class GroundworkTests
    {
        /// <summary>
        /// Each of the three forage pieces on the cultivator's table must carry a sprite named
        /// after the forage prefab itself, distinct from the raspberry seed item's icon.
        /// </summary>
        [Fact]
        public void CultivationPiecesShowTheirOwnIcon()
        {
            StartHost("Painter");
            PieceTable table = ObjectDB.instance.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Sprite seedIcon = ObjectDB.instance.GetItemPrefab("GW_SeedRaspberry").GetComponent<ItemDrop>().m_itemData.GetIcon();
            foreach (string forage in new[] { "Pickable_Raspberry", "Pickable_Mushroom_yellow", "Pickable_Fiddlehead" })
            {
                // First throws when a forage is missing from the table, so the test fails before
                // it reaches the icon checks.
                Sprite icon = table.m_pieces.First(p => p.name == forage).GetComponent<Piece>().m_icon;
                Assert.NotNull(icon);
                Assert.Equal(forage, icon.name);
                Assert.NotSame(seedIcon, icon);
            }
            GameStart.Stop();
        }

        [Fact]
        public void HoveringAHealthyCropShowsItsRemainingGrowthWhileTheHintsAreOn()
        {
            StartHost("Watcher");
            var hints = GroundworkPlugin.Settings.Tools.CropHoverHints;
            Plant sapling = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("sapling_carrot"), new Vector3(6f, 0f, 6f), Quaternion.identity).GetComponent<Plant>();
            try
            {
                Engine.Run(2);
                // The ground requirement is turned off so the sapling, spawned on untilled ground,
                // stays healthy and can show its hint.
                sapling.m_needCultivatedGround = false;
                // 1000.5 s of growth remain (in a world older than that crop): shown rounded up, in the part's time format.
                ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 6000);
                // Backdating the plant time by the grow time minus 1000.5 s leaves 1000.5 s to go.
                // Rounded up, that is 1001 s, which is 960 s + 41 s, hence "16m 41s".
                double planted = sapling.GetGrowTime() - 1000.5;
                sapling.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().AddSeconds(-planted).Ticks);
                // Health is recomputed at once rather than at the plant's own later check, so the
                // hover text reflects the new plant time.
                sapling.UpdateHealth(sapling.TimeSincePlanted());
                Assert.EndsWith("\nGrows in 16m 41s", sapling.GetHoverText());
                // This setting is shared by later tests, so the finally block resets it to On even
                // when an assert fails.
                hints.Value = CropHoverHintMode.Off;
                Assert.DoesNotContain("Grows in", sapling.GetHoverText());
                // An unhealthy crop (here in the wrong biome) shows none either.
                hints.Value = CropHoverHintMode.On;
                sapling.m_biome = Heightmap.Biome.Swamp;
                sapling.UpdateHealth(sapling.TimeSincePlanted());
                Assert.DoesNotContain("Grows in", sapling.GetHoverText());
            }
            finally { hints.Value = CropHoverHintMode.On; }
            GameStart.Stop();
        }

        [Fact]
        public void BonusYieldGivesMoreByTheFarmingLevel()
        {
            Player player = StartHost("Reaper");
            // A chance of 0.5 at level 100 gives 0.25 at level 50. A chance of 2 at level 150
            // would exceed 1, so it comes back as 1.
            Assert.Equal(0.25f, FarmingSkillSystem.BonusYieldChance(0.5f, 50f), 5);
            Assert.Equal(1f, FarmingSkillSystem.BonusYieldChance(2f, 150f), 5);
            // The two pickable entries differ only in whether bonus yield is on. The finally block
            // reloads the default YAML so later tests see the stock rules.
            Assert.True(GrowthOverrideSystem.Load("pickables:\n  - { prefab: Pickable_Raspberry, farming: { bonusYield: true, maxChanceAtLevel100: 1, bonusAmount: 2 } }\n" +
                "  - { prefab: Pickable_Blueberry, farming: { bonusYield: false, maxChanceAtLevel100: 1, bonusAmount: 2 } }\n", "test.yml"));
            try
            {
                // Spawns the forage and picks it as the player. It then sums only the stacks of
                // that item dropped within 2 m of the spot, so drops from the other spots don't
                // count.
                int Picked(string forage, string item, Vector3 at)
                {
                    Pickable pickable = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(forage), at, Quaternion.identity).GetComponent<Pickable>();
                    Engine.Run(2);
                    Assert.True(pickable.Interact(player, false, false));
                    Engine.Run(2);
                    return UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => Utils.GetPrefabName(d.gameObject) == item && Vector3.Distance(d.transform.position, at) < 2f)
                        .Sum(d => d.m_itemData.m_stack);
                }
                player.GetSkills().GetSkill(Skills.SkillType.Farming).m_level = 100f;
                // Level 100 with a chance of 1 always adds the bonus: 1 plain item plus a
                // bonusAmount of 2 makes 3.
                Assert.Equal(3, Picked("Pickable_Raspberry", "Raspberry", new Vector3(-20f, 0f, 20f)));
                // Bonus yield off for the entry: the plain harvest.
                Assert.Equal(1, Picked("Pickable_Blueberry", "Blueberries", new Vector3(-20f, 0f, 30f)));
                // At farming level 0 the chance is 0.
                player.GetSkills().GetSkill(Skills.SkillType.Farming).m_level = 0f;
                Assert.Equal(1, Picked("Pickable_Raspberry", "Raspberry", new Vector3(-20f, 0f, 40f)));
            }
            finally { GrowthOverrideSystem.Load(GrowthOverrideSystem.DefaultYaml, "cultivation.yml"); }
            GameStart.Stop();
        }
    }
}
