/*
 * Exercises the MidgardPlus settings for loot multipliers, per-kind stack sizes and weights,
 * recipe overrides, boss-gated skill caps, star levels and early-biome spawn holds, trader goods,
 * buyback and mending, dropped-item vanishing, tomb locking, spearfishing, ground effects, the
 * training yard and leviathan return. Every test has the same shape: Host, change settings through
 * Set, advance frames or seconds with Engine.Run and Engine.RunSeconds, then assert on real game
 * objects. In finally, every test puts each setting, global key and shared item field back and
 * calls Leave. That restore matters because settings, boss keys and prefab shared data outlive a
 * test and would shift the numbers later tests expect. Three static helpers count loot on the
 * ground, reach an item's shared data and build drop-table rows with exact results.
 */
using System;
using Object = UnityEngine.Object;
using System.Collections.Generic;
using System.Linq;
using MidgardPlus;
using MidgardPlus.Content;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>002 MidgardPlus: trade, loot, item, recipe, creature and skill settings, run from the plugin's start.</summary>
    public partial class MidgardMiscTests
    {
        /// <summary>
        /// Sums m_stack over every ItemDrop with the given shared name within 3 m of the point, so
        /// it returns an item total rather than a count of drops. Drops whose ZNetView is not valid
        /// are skipped.
        /// </summary>
        private static int Lying(string item, Vector3 near) => Object.FindObjectsOfType<ItemDrop>()
            .Where(d => d.m_itemData.m_shared.m_name == item && d.GetComponent<ZNetView>().IsValid() && Vector3.Distance(d.transform.position, near) < 3f).Sum(d => d.m_itemData.m_stack);

        /// <summary>
        /// Returns the prefab's shared data for an item name. Tests read stack size, weight and
        /// durability from it and also write to it, which is why several finally blocks put fields
        /// back.
        /// </summary>
        private static ItemDrop.ItemData.SharedData Shared(string item) => ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared;

        /// <summary>
        /// Min and max stack are equal and the weight is 1. With m_oneOfEach, and dropMin equal to
        /// dropMax equal to the row count, every row drops exactly once at exactly its stack, so
        /// loot counts are exact.
        /// </summary>
        private static DropTable.DropData Roll(string item, int stack) => new DropTable.DropData { m_item = ObjectDB.instance.GetItemPrefab(item), m_stackMin = stack, m_stackMax = stack, m_weight = 1f };

        [Fact]
        public void LootMultipliersScaleAnimalsBossesFoundChestsAndOreAndLeaveTheRest()
        {
            Host();
            Player me = Player.m_localPlayer;
            // All four multipliers are set before any kill or spawn, so the creatures, chest and
            // rock below all roll under them; finally sets all four back to 1.
            Set(LootMultipliers.AnimalLoot, 2f);
            Set(LootMultipliers.BossLoot, 0.5f);
            Set(LootMultipliers.ChestLoot, 3f);
            Set(LootMultipliers.OreYield, 2.5f);
            try
            {
                // Spawns a Greyling, lets the caller mark it as an animal or a boss, and runs a
                // frame before the 1000 damage hit credited to the local player. After five more
                // frames it counts the resin within 3 m. Each call uses a point 10 m from the
                // last, so earlier drops never fall inside the count.
                int Kill(Vector3 at, Action<Character> make)
                {
                    Character greyling = Object.Instantiate(Prefab("Greyling"), at, Quaternion.identity).GetComponent<Character>();
                    make(greyling);
                    Engine.Run(1);
                    HitData hit = new HitData(1000f);
                    hit.SetAttacker(me);
                    greyling.Damage(hit);
                    Engine.Run(5);
                    return Lying("$item_resin", at);
                }
                // A monster drops the game's 2 resin; an animal twice that; a boss half.
                Assert.Equal(2, Kill(new Vector3(30, 0, 0), c => { }));
                Assert.Equal(4, Kill(new Vector3(40, 0, 0), c => c.m_faction = Character.Faction.AnimalsVeg));
                Assert.Equal(1, Kill(new Vector3(50, 0, 0), c => c.m_boss = true));

                // A chest the world made fills once: its stacks three times, up to a full stack; gear stays one.
                int most = Shared("Coins").m_maxStackSize;
                // m_defaultItems is replaced right after the spawn and before any frame runs, so
                // the fill during the five frames below rolls from this table and not from the
                // prefab's.
                Container chest = Spawn<Container>("TreasureChest_meadows", new Vector3(60, 0, 0));
                chest.m_defaultItems = new DropTable { m_drops = { Roll("Resin", 5), Roll("Coins", most / 2), Roll("SwordBronze", 1) }, m_dropMin = 3, m_dropMax = 3, m_oneOfEach = true };
                Engine.Run(5);
                Inventory found = chest.GetInventory();
                // At ChestLoot 3, resin 5 × 3 = 15. Coins most/2 × 3 would be one and a half full
                // stacks and is held to most. The bronze sword is gear and stays 1.
                Assert.Equal(new[] { 15, most, 1 }, new[] { found.CountItems("$item_resin"), found.CountItems("$item_coins"), found.CountItems("$item_sword_bronze") });

                // A copper rock mined out: its ore two and a half times, rounded; its stone as it was.
                MineRock5 rock = Spawn<MineRock5>("rock4_copper", new Vector3(70, 0, 0));
                // Replacing m_dropItems before the hit makes the mined-out drop exactly three
                // copper ore and two stone.
                rock.m_dropItems = new DropTable { m_drops = { Roll("CopperOre", 3), Roll("Stone", 2) }, m_dropMin = 2, m_dropMax = 2, m_oneOfEach = true };
                rock.Damage(new HitData { m_damage = new HitData.DamageTypes { m_pickaxe = 500f } });
                Engine.Run(5);
                // OreYield 2.5 touches ore only: 3 × 2.5 = 7.5, rounded to 8, while the stone
                // keeps its 2.
                Assert.Equal(8, Lying("$item_copperore", new Vector3(70, 0, 0)));
                Assert.Equal(2, Lying("$item_stone", new Vector3(70, 0, 0)));

                // At 1 the game's own loot.
                foreach (Synced<float> s in new[] { LootMultipliers.AnimalLoot, LootMultipliers.BossLoot }) Set(s, 1f);
                // With both multipliers back at 1, a boss drops the same 2 resin as a plain
                // monster. The new point at 80 keeps this count apart from the earlier kills.
                Assert.Equal(2, Kill(new Vector3(80, 0, 0), c => c.m_boss = true));
            }
            finally { foreach (Synced<float> s in new[] { LootMultipliers.AnimalLoot, LootMultipliers.BossLoot, LootMultipliers.ChestLoot, LootMultipliers.OreYield }) Set(s, 1f); Leave(); }
        }

        [Fact]
        public void StackAndWeightByKindTakeTheMostExactEntryNeverStackGearAndPutTheGameBackWhenCleared()
        {
            Host();
            // The game's sizes as this process has them (MoreStacks multiplies them too).
            int wood = Shared("Wood").m_maxStackSize, stone = Shared("Stone").m_maxStackSize, arrows = Shared("ArrowWood").m_maxStackSize;
            // The sizes read before any setting changes are the baseline both for the multiplied
            // assertions and for the restored ones.
            try
            {
                // Each item takes its most exact entry. Wood's own 5 beats materials 2, Stone has
                // no entry of its own so materials gives 2, ArrowWood matches neither so
                // everything gives 3, and gear stays at 1. The unreadable ore:nonsense is logged
                // and skipped without stopping the other entries.
                Set(ItemTuning.StackByKind, "materials:2, Wood:5, everything:3, ore:nonsense");
                // Weight follows the same rule. CopperOre's exact 0 beats ore 0.5, and TinOre
                // takes the ore factor, halved to 5. Wood is not ore and keeps 2.
                Set(ItemTuning.WeightByKind, "ore:0.5, CopperOre:0");
                Engine.Run(5);
                Assert.Equal(new[] { wood * 5, stone * 2, arrows * 3, 1 }, new[] { Shared("Wood").m_maxStackSize, Shared("Stone").m_maxStackSize, Shared("ArrowWood").m_maxStackSize, Shared("SwordBronze").m_maxStackSize });
                Assert.Equal(new[] { 0f, 5f, 2f }, new[] { Shared("CopperOre").m_weight, Shared("TinOre").m_weight, Shared("Wood").m_weight });
                Assert.Contains(game.Logs, l => l.Contains("Stack size by kind: could not read \"ore:nonsense\""));
                // A bag of 100 wood in one slot now weighs what 100 wood weigh.
                Player.m_localPlayer.GetInventory().AddItem("Wood", 100, 1, 0, 0L, "");
                // With Wood's stack at five times its size, 100 wood fit in one slot, so the
                // inventory holds a single wood entry.
                Assert.Equal(1, Player.m_localPlayer.GetInventory().GetAllItems().Count(i => i.m_shared.m_name == "$item_wood"));

                // Clearing both settings must put the read sizes and weights back exactly rather
                // than leave the last multiplied values; CopperOre returns to 10.
                Set(ItemTuning.StackByKind, "");
                Set(ItemTuning.WeightByKind, "");
                Engine.Run(5);
                Assert.Equal(new[] { wood, stone, arrows }, new[] { Shared("Wood").m_maxStackSize, Shared("Stone").m_maxStackSize, Shared("ArrowWood").m_maxStackSize });
                Assert.Equal(10f, Shared("CopperOre").m_weight);
            }
            finally { Set(ItemTuning.StackByKind, ""); Set(ItemTuning.WeightByKind, ""); Leave(); }
        }

        [Fact]
        public void RecipeChangesSetYieldCostStationAndOffAndClearingPutsTheRecipeBack()
        {
            Host();
            Player me = Player.m_localPlayer;
            // A recipe of the test's own, Bronze from two Copper with no station, is registered in
            // ObjectDB so the setting can find it by item name. own is kept to check later that
            // clearing restores that very array.
            Recipe bronze = ScriptableObject.CreateInstance<Recipe>();
            bronze.m_item = ObjectDB.instance.GetItemPrefab("Bronze").GetComponent<ItemDrop>();
            Piece.Requirement[] own = { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Copper").GetComponent<ItemDrop>(), m_amount = 2 } };
            bronze.m_resources = own;
            ObjectDB.instance.m_recipes.Add(bronze);
            try
            {
                // Entries are split by semicolons. Each has an item with an optional x yield, a
                // colon, comma-separated ingredients with an amount and an optional +per-level,
                // and an optional @ station and level. Nothing is no known item, so that entry is
                // logged and skipped while Bronze's still applies.
                Set(RecipeTuning.RecipeChanges, "Bronze x3: Copper 1, Tin 1+2 @ workbench 2; Nothing x2: Wood 1");
                Engine.Run(5);
                Assert.Equal(3, bronze.m_amount);
                // Copper 1 with no plus gets 0 per level; Tin 1+2 gives amount 1 and 2 per level.
                Assert.Equal(new[] { "Copper 1+0", "Tin 1+2" }, bronze.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount + "+" + r.m_amountPerLevel));
                // workbench resolves to the workbench station, compared by its m_name token, at
                // minimum level 2.
                Assert.Equal("$piece_workbench", bronze.m_craftingStation.m_name);
                Assert.Equal(2, bronze.m_minStationLevel);
                Assert.Contains(game.Logs, l => l.Contains("Recipe changes: could not use Nothing x2: Wood 1"));

                // Made from the bag with no station: one copper gives three bronze.
                Set(RecipeTuning.RecipeChanges, "Bronze x3: Copper 1 @ none");
                // @ none removes the station, so the recipe is craftable straight from the
                // inventory.
                Engine.Run(5);
                me.GetInventory().AddItem("Copper", 1, 1, 0, 0L, "");
                // The GUI must be shown and its list rebuilt before m_availableRecipes lists the
                // recipe. Selecting it and pressing craft then goes through the game's own
                // crafting path.
                InventoryGui.instance.Show();
                InventoryGui.instance.UpdateRecipeList();
                Assert.Contains(bronze, InventoryGui.instance.m_availableRecipes);
                InventoryGui.instance.m_selectedRecipe = bronze;
                InventoryGui.instance.OnCraftPressed();
                // Three seconds cover the craft; one copper in becomes three bronze out, leaving
                // no copper.
                Engine.RunSeconds(3f);
                Assert.Equal(3, me.GetInventory().CountItems("$item_bronze"));
                Assert.Equal(0, me.GetInventory().CountItems("$item_copper"));

                // off disables the recipe, so the rebuilt list drops it.
                Set(RecipeTuning.RecipeChanges, "Bronze: off");
                Engine.Run(5);
                InventoryGui.instance.UpdateRecipeList();
                Assert.DoesNotContain(bronze, InventoryGui.instance.m_availableRecipes);

                // Clearing undoes every change at once: the recipe is enabled again, the yield is
                // back to 1, the original requirements array is back by reference and there is no
                // station.
                Set(RecipeTuning.RecipeChanges, "");
                Engine.Run(5);
                Assert.True(bronze.m_enabled);
                Assert.Equal(1, bronze.m_amount);
                Assert.Same(own, bronze.m_resources);
                Assert.Null(bronze.m_craftingStation);
            }
            finally { Set(RecipeTuning.RecipeChanges, ""); InventoryGui.instance?.Hide(); ObjectDB.instance?.m_recipes.Remove(bronze); Leave(); }
        }

        [Fact]
        public void SkillsStopAtTheCapForTheBossesBeatenAndKeepALevelAlreadyAbove()
        {
            Host();
            Skills skills = Player.m_localPlayer.GetSkills();
            // Raises the skill 200 times by 10 each and returns the level reached, so far more
            // raising than a cap allows and only a cap can stop it.
            float Raised(Skills.SkillType type) { for (int i = 0; i < 200; i++) skills.RaiseSkill(type, 10f); return skills.GetSkillLevel(type); }
            try
            {
                // With no boss beaten the cap is the first value, 3; with one beaten it is the
                // second value, 5; with more beaten than there are entries there is no cap.
                Set(SkillCaps.CapsByBoss, "3, 5");
                Engine.Run(5);
                Assert.Equal(3f, Raised(Skills.SkillType.Swords));
                // A skill already at 40, above the cap of 3, is neither lowered nor raised.
                skills.GetSkill(Skills.SkillType.Axes).m_level = 40f;
                Assert.Equal(40f, Raised(Skills.SkillType.Axes));
                // defeated_eikthyr counts as the first boss beaten and lifts the cap from 3 to 5.
                // The key is read at raise time, since no frame runs in between.
                ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
                Assert.Equal(5f, Raised(Skills.SkillType.Swords));
                // Past the end of the list skills are free again.
                ZoneSystem.instance.SetGlobalKey("defeated_gdking");
                // Two boss keys against a two-entry list leave nothing to cap, so the level climbs
                // past 5.
                Assert.True(Raised(Skills.SkillType.Swords) > 5f);
            }
            finally { Set(SkillCaps.CapsByBoss, ""); ZoneSystem.instance?.RemoveGlobalKey("defeated_eikthyr"); ZoneSystem.instance?.RemoveGlobalKey("defeated_gdking"); Leave(); }
        }

        [Fact]
        public void SpawnsRollStarsOnToTheLimitsThereGrowAndShowThemAndEarlyBiomesHoldLaterSpawnsBack()
        {
            Host();
            // The spawner sits at the origin with one Greyling entry: 100 percent level-up chance,
            // no interval and room for 100. Star counts therefore land on the limit itself, with
            // no chance involved.
            SpawnSystem spawner = Spawn<SpawnSystem>("spawner", Vector3.zero);
            SpawnSystem.SpawnData greylings = new SpawnSystem.SpawnData { m_prefab = Prefab("Greyling"), m_levelUpChance = 100f, m_spawnInterval = 0f, m_maxSpawned = 100 };
            spawner.m_spawners.Add(greylings);
            // Characters already present are recorded first, so Next reports only Greylings made
            // after this point.
            HashSet<Character> seen = new HashSet<Character>(Object.FindObjectsOfType<Character>());
            // Runs 1.2 seconds, then keeps only characters not seen before whose name starts with
            // Greyling; seen.Add is false for known ones, so each is reported once. New ones go
            // into Made, and the last is returned, or null when nothing spawned, which the
            // early-biome checks rely on.
            Character Next()
            {
                Engine.RunSeconds(1.2f);
                // The last one made, when the spawner looked twice.
                List<Character> made = Object.FindObjectsOfType<Character>().Where(c => seen.Add(c) && c.name.StartsWith("Greyling")).ToList();
                Made.AddRange(made.Select(c => c.gameObject));
                return made.LastOrDefault();
            }
            try
            {
                // The game stops at two stars, and so does the default.
                Assert.Equal(3, Next().GetLevel());
                // MostStars 5 lets five stars roll, giving level 6. SizePerStar 0.1 grows only the
                // stars past the game's two: 1 + 3 × 0.1 = 1.3. The hover name gets a gold +3 for
                // those three.
                Set(StarLevels.MostStars, 5);
                Set(StarLevels.SizePerStar, 0.1f);
                Character big = Next();
                Assert.Equal(6, big.GetLevel());
                Assert.Equal(1.3f, big.transform.localScale.x, 3);
                Assert.EndsWith("<color=#FFD700>+3</color>", big.GetHoverName());
                // A biome entry overrides MostStars. The origin gets the meadows entry 4, giving
                // level 5, and the entry matches despite its lower-case name.
                Set(StarLevels.MostStarsByBiome, "Plains:8, meadows:4");
                Assert.Equal(5, Next().GetLevel());
                // With the bosses: two stars and one more for each boss down.
                Set(StarLevels.FollowBosses, true);
                // FollowBosses replaces the fixed limits. With no boss beaten there are two stars,
                // level 3; with defeated_eikthyr there are three, level 4.
                Assert.Equal(3, Next().GetLevel());
                ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
                Assert.Equal(4, Next().GetLevel());
                // A creature that cannot reach two stars is left to the game.
                greylings.m_maxLevel = 2;
                Assert.Equal(2, Next().GetLevel());
                Assert.Equal(2, greylings.m_maxLevel);

                // A spawn that waits for Bonemass stays out of the Meadows, within the safe radius only.
                greylings.m_requiredGlobalKey = "defeated_bonemass";
                ZoneSystem.instance.SetGlobalKey("defeated_bonemass");
                Assert.NotNull(Next());
                Set(EarlyBiomes.Enabled, true);
                Assert.Null(Next());
                greylings.m_requiredGlobalKey = "defeated_eikthyr";
                Assert.NotNull(Next());
                greylings.m_requiredGlobalKey = "defeated_bonemass";
                Set(EarlyBiomes.Radius, 100);
                Player.m_localPlayer.transform.position = new Vector3(500, 0, 0);
                Assert.NotNull(Next());
            }
            finally
            {
                // Star settings go back to two stars, no size change, no biome table and no boss
                // following, so later tests see the game's own stars.
                Set(StarLevels.MostStars, 2); Set(StarLevels.SizePerStar, 0f); Set(StarLevels.MostStarsByBiome, ""); Set(StarLevels.FollowBosses, false);
                Set(EarlyBiomes.Enabled, false); Set(EarlyBiomes.Radius, 0);
                foreach (string key in new[] { "defeated_eikthyr", "defeated_bonemass" }) ZoneSystem.instance?.RemoveGlobalKey(key);
                Leave();
            }
        }

        [Fact]
        public void TradersShelveExtraAndBossLockedGoodsKeepWhatYouSoldForYouAndMendForCoin()
        {
            Host();
            Player me = Player.m_localPlayer;
            Inventory bag = me.GetInventory();
            StoreGui shop = StoreGui.instance;
            Trader haldor = Spawn<Trader>("Haldor", new Vector3(5, 0, 0));
            // Haldor gets goods of his own: one Wishbone at 100 and ten Resin at 5.
            haldor.m_items.Add(new Trader.TradeItem { m_prefab = Prefab("Wishbone").GetComponent<ItemDrop>(), m_stack = 1, m_price = 100 });
            haldor.m_items.Add(new Trader.TradeItem { m_prefab = Prefab("Resin").GetComponent<ItemDrop>(), m_stack = 10, m_price = 5 });
            // Lists what the trader offers right now as "prefab stack@price" in offer order, so
            // assertions check both contents and order.
            string[] Goods() => haldor.GetAvailableItems().Select(g => g.m_prefab.name + " " + g.m_stack + "@" + g.m_price).ToArray();
            int Coins() => bag.CountItems("$item_coins");
            ItemDrop.ItemData sword = null;
            string[] gear = { "Hoe", "AxeBronze", "SwordBronze" };
            // Each gear kind's original m_useDurability is saved, because the mend part writes it
            // on shared data and finally writes it back.
            bool[] wears = gear.Select(g => Shared(g).m_useDurability).ToArray();
            try
            {
                // The format is trader:item:stack:price with an optional boss as the fifth field.
                // Haldor gets Wood, All gives Stone to every trader, and the Hildir entry is not
                // Haldor's. Lower-case haldor still matches for BlackMetal, which waits for
                // Yagluth. Nothing is no item and is dropped.
                Set(TraderLedger.ExtraGoods, "Haldor:Wood:50:25, All:Stone:10:5, Hildir:Resin:1:1, haldor:BlackMetal:10:300:Yagluth, Haldor:Nothing:1:1");
                // BossLocks hides Haldor's own Resin until the Elder is down, so the first list
                // holds only Wishbone followed by the two unlocked extras.
                Set(TraderLedger.BossLocks, "Resin:Elder");
                Assert.Equal(new[] { "Wishbone 1@100", "Wood 50@25", "Stone 10@5" }, Goods());
                // defeated_gdking brings the Resin and defeated_goblinking the BlackMetal; own
                // goods keep their place before the extras.
                ZoneSystem.instance.SetGlobalKey("defeated_gdking");
                ZoneSystem.instance.SetGlobalKey("defeated_goblinking");
                Assert.Equal(new[] { "Wishbone 1@100", "Resin 10@5", "Wood 50@25", "Stone 10@5", "BlackMetal 10@300" }, Goods());
                // 25 coins buy exactly the Wood at index 2, 50 for 25, leaving 0.
                bag.AddItem("Coins", 25, 1, 0, 0L, "");
                shop.Show(haldor);
                shop.SelectItem(2);
                shop.OnBuyItem();
                Assert.Equal(new[] { 50, 0 }, new[] { bag.CountItems("$item_wood"), Coins() });

                // What you sold waits on the shelf, the very piece at what it fetched, until its time is up.
                Set(TraderLedger.BuybackMinutes, 1);
                // Quality 2 and durability 50 are the marks that prove the very same piece comes
                // back.
                sword = bag.AddItem("SwordBronze", 1, 2, 0, 0L, "");
                sword.m_durability = 50f;
                sword.m_shared.m_value = 40; // sold as an item of value: the trader pays its value
                shop.SelectSellItem(sword);
                shop.OnSellItem();
                Assert.Equal("SwordBronze 1@40", Goods().Last());
                // Buying back the last offer costs the 40 it fetched, leaving 0 coins. Quality and
                // durability return unchanged, and the shelf entry goes.
                shop.SelectItem(Goods().Length - 1);
                shop.OnBuyItem();
                sword = bag.GetAllItems().Single(i => i.m_shared.m_name == "$item_sword_bronze");
                Assert.Equal(new[] { 0f, 2f, 50f }, new[] { Coins(), sword.m_quality, sword.m_durability });
                Assert.DoesNotContain("SwordBronze 1@40", Goods());
                shop.SelectSellItem(sword);
                shop.OnSellItem();
                Assert.Contains("SwordBronze 1@40", Goods());
                // Sold again, the sword is shelved again; moving net time 61 seconds on, past the
                // minute, takes it off.
                ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 61.0);
                Assert.DoesNotContain("SwordBronze 1@40", Goods());

                // The Mend button: worn gear first, each piece its quality times the coins, as far as the purse goes.
                Button Mend() => shop.m_rootPanel.GetComponentsInChildren<Button>(true).Single(b => b.GetComponentInChildren<Text>(true).text == "Mend");
                shop.Show(haldor);
                // With RepairCoins at 0 the button is hidden. After setting 10, the shop must be
                // shown again for the button to appear.
                Assert.False(Mend().gameObject.activeSelf);
                Set(TraderLedger.RepairCoins, 10);
                shop.Show(haldor);
                Assert.True(Mend().gameObject.activeSelf);
                ItemDrop.ItemData hoe = bag.AddItem("Hoe", 1, 1, 0, 0L, ""), axe = bag.AddItem("AxeBronze", 1, 1, 0, 0L, ""), blade = bag.AddItem("SwordBronze", 1, 2, 0, 0L, "");
                // Each piece's shared data is marked to use durability and its durability set to
                // 1, so all three are worn.
                foreach (ItemDrop.ItemData worn in new[] { hoe, axe, blade }) { worn.m_shared.m_useDurability = true; worn.m_durability = 1f; }
                Assert.True(me.EquipItem(blade));
                // The purse is reset to exactly 35 coins.
                bag.RemoveItem("$item_coins", Coins());
                bag.AddItem("Coins", 35, 1, 0, 0L, "");
                // At 10 coins per quality, the equipped blade goes first at quality 2 for 20, then
                // the hoe at quality 1 for 10. That spends 30 and leaves 5, too little for the
                // axe's 10, so the axe stays at 1. The message counts 2 of the 3 worn pieces.
                Mend().onClick.Invoke();
                Assert.Equal(new[] { blade.GetMaxDurability(), hoe.GetMaxDurability(), 1f }, new[] { blade.m_durability, hoe.m_durability, axe.m_durability });
                Assert.Equal(5, Coins());
                Assert.Equal("Mended 2 of 3 for 30 coins.", LastMessage());
            }
            finally
            {
                Set(TraderLedger.ExtraGoods, ""); Set(TraderLedger.BossLocks, ""); Set(TraderLedger.BuybackMinutes, 0); Set(TraderLedger.RepairCoins, 0);
                for (int i = 0; i < gear.Length; i++) Shared(gear[i]).m_useDurability = wears[i];
                Shared("SwordBronze").m_value = 0;
                foreach (string key in new[] { "defeated_gdking", "defeated_goblinking" }) ZoneSystem.instance?.RemoveGlobalKey(key);
                shop?.Hide();
                Leave();
            }
        }

        [Fact]
        public void DroppedItemsVanishOnTheirOwnClockStayInSafePlacesTidyIntoChestsAndTombstonesOnlyGive()
        {
            Host();
            Player me = Player.m_localPlayer;
            Inventory bag = me.GetInventory();
            // A world days old, where a drop can have lain this long already, far from the player; then one look of its owner.
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 7000 * 60);
            // Places the item at z 100 and the given x and sets its crafter, then runs a frame so
            // its ZDO exists. It then backdates the ZDO spawn time by the given minutes in ticks
            // of net time. Each call uses its own x, so drops sit apart.
            ItemDrop Lain(string item, float x, double minutes, long crafter = 0L)
            {
                ItemDrop drop = Place<ItemDrop>(item, new Vector3(x, 0, 100));
                drop.m_itemData.m_crafterID = crafter;
                Engine.Run(1);
                drop.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().AddMinutes(-minutes).Ticks);
                return drop;
            }
            // Lets eleven seconds pass between placing drops and checking them.
            void Look() => Engine.RunSeconds(11f);
            try
            {
                // The game's hour.
                ItemDrop young = Lain("Wood", 0, 59), old = Lain("Wood", 10, 61);
                Look();
                Assert.True(young != null && old == null);
                // At 30 minutes the 31-minute drop goes, and so does the earlier 59-minute one,
                // which is also older than 30.
                Set(DroppedItems.VanishMinutes, 30);
                ItemDrop half = Lain("Wood", 20, 31);
                Look();
                Assert.True(half == null && young == null);
                // 0 turns vanishing off, so a drop backdated 6000 minutes stays.
                Set(DroppedItems.VanishMinutes, 0);
                ItemDrop kept = Lain("Wood", 30, 6000);
                Look();
                Assert.NotNull(kept);

                // Safe places: crafted gear anywhere, near a grave, inside a ward; the rest still goes.
                Set(DroppedItems.VanishMinutes, 30);
                Set(DroppedItems.SafePlaces, true);
                // A Container is added to the tombstone so the tomb lock part below has an
                // inventory to work on.
                Container grave = Spawn<TombStone>("Player_tombstone", new Vector3(60, 0, 100)).gameObject.AddComponent<Container>();
                Spawn<PrivateArea>("guard_stone", new Vector3(200, 0, 100));
                ItemDrop crafted = Lain("SwordBronze", 100, 31, me.GetPlayerID()), found = Lain("SwordBronze", 110, 31), byGrave = Lain("Wood", 70, 31), warded = Lain("Wood", 210, 31);
                Look();
                Assert.Equal(new[] { true, false, true, true }, new[] { crafted != null, found != null, byGrave != null, warded != null });

                // Into a chest within 10 m, the whole stack, instead of vanishing.
                Set(DroppedItems.IntoChests, true);
                Container chest = Chest(new Vector3(300, 0, 100), me.GetPlayerID());
                ItemDrop resin = Lain("Resin", 305, 31);
                resin.m_itemData.m_stack = 7;
                Look();
                Assert.True(resin == null);
                Assert.Equal(7, chest.GetInventory().CountItems("$item_resin"));

                // A tombstone only gives: nothing goes in by dragging, quick moving or placing stacks; taking out works.
                Set(TombLock.OnlyGive, true);
                grave.GetInventory().AddItem("Resin", 5, 1, 0, 0L, "");
                bag.AddItem("Resin", 3, 1, 0, 0L, "");
                ItemDrop.ItemData mine = bag.GetAllItems().First(i => i.m_shared.m_name == "$item_resin");
                // The grave must be open in the inventory GUI so OnStackAll targets it.
                InventoryGui.instance.Show(grave);
                Assert.False(grave.GetInventory().MoveItemToThis(bag, mine));
                Assert.False(grave.GetInventory().MoveItemToThis(bag, mine, 1, 4, 1));
                InventoryGui.instance.OnStackAll();
                Assert.Equal(new[] { 5, 3 }, new[] { grave.GetInventory().CountItems("$item_resin"), bag.CountItems("$item_resin") });
                Assert.True(bag.MoveItemToThis(grave.GetInventory(), grave.GetInventory().GetAllItems()[0]));
                Assert.Equal(8, bag.CountItems("$item_resin"));
                Set(TombLock.OnlyGive, false);
                Assert.True(grave.GetInventory().MoveItemToThis(bag, bag.GetAllItems().First(i => i.m_shared.m_name == "$item_resin")));
            }
            finally
            {
                Set(DroppedItems.VanishMinutes, 60); Set(DroppedItems.SafePlaces, false); Set(DroppedItems.IntoChests, false); Set(TombLock.OnlyGive, false);
                InventoryGui.instance?.Hide();
                Leave();
            }
        }

        [Fact]
        public void ASpearOrArrowStrikingByAFishInTheWaterCatchesItAsFarAsTheFishingSkillReaches()
        {
            Host();
            Player me = Player.m_localPlayer;
            Skills skills = me.GetSkills();
            // Builds a fish by hand one metre under the water level. The object starts inactive so
            // ItemDrop, ZNetView and Fish are all added and set up before activation runs Unity's
            // Awake.
            Fish Swimming(float x, int quality)
            {
                GameObject go = new GameObject("Fish1");
                Made.Add(go);
                go.SetActive(false);
                go.transform.position = new Vector3(x, ZoneSystem.instance.m_waterLevel - 1f, 0f);
                go.AddComponent<ZNetView>();
                ItemDrop item = go.AddComponent<ItemDrop>();
                item.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$animal_fish1", m_itemType = ItemDrop.ItemData.ItemType.Fish };
                item.m_itemData.m_quality = quality;
                item.m_itemData.m_dropPrefab = go;
                Fish fish = go.AddComponent<Fish>();
                go.SetActive(true);
                return fish;
            }
            // Fires an arrow projectile from the player carrying a clone of the named weapon's
            // item data. It calls OnHit with no collider at the fish plus an offset along x, and
            // after two frames the catch counts when the fish object is gone.
            bool Caught(string weapon, Fish fish, float off)
            {
                Projectile shot = Spawn<Projectile>("arrow", me.transform.position);
                shot.Setup(me, Vector3.forward, 0f, new HitData(), Prefab(weapon).GetComponent<ItemDrop>().m_itemData.Clone(), null);
                shot.OnHit(null, fish.transform.position + new Vector3(off, 0f, 0f), true);
                Engine.Run(2);
                return fish == null;
            }
            try
            {
                skills.GetSkill(Skills.SkillType.Fishing).m_level = 50f;
                // With Spearfishing off even a 1 m strike catches nothing. Once on, a sword's
                // strike still catches nothing.
                Assert.False(Caught("BowFineWood", Swimming(10, 1), 1f));
                Set(Spearfishing.Enabled, true);
                Assert.False(Caught("SwordBronze", Swimming(12, 1), 0f));
                // At Fishing 50 the strike reaches 1.25 m and a small fish is sure.
                Assert.False(Caught("BowFineWood", Swimming(14, 1), 1.5f));
                Assert.True(Caught("BowFineWood", Swimming(16, 1), 1f));
                Assert.Equal(1, me.GetInventory().CountItems("$animal_fish1"));
                // Bows gain is taken as level plus accumulator, so any gain counts whether or not
                // it completed a level.
                Assert.True(skills.GetSkill(Skills.SkillType.Fishing).m_accumulator > 0f && skills.GetSkillLevel(Skills.SkillType.Bows) + skills.GetSkill(Skills.SkillType.Bows).m_accumulator > 0f);
                // A big fish slips away; at Fishing 0 the strike reaches half a metre.
                Assert.False(Caught("BowFineWood", Swimming(18, 11), 0f));
                Assert.Equal("The fish slipped away.", MessageHud.instance.m_shown.Last().text);
                skills.GetSkill(Skills.SkillType.Fishing).m_level = 0f;
                Assert.False(Caught("BowFineWood", Swimming(20, 1), 1f));

                // With the bag full it lands at the thrower's feet.
                skills.GetSkill(Skills.SkillType.Fishing).m_level = 50f;
                while (me.GetInventory().HaveEmptySlot()) me.GetInventory().AddItem("SwordBronze", 1, 1, 0, 0L, "");
                // With no empty slot left after the swords, the caught fish drops within 3 m of
                // the player instead.
                Assert.True(Caught("BowFineWood", Swimming(22, 1), 0f));
                Assert.Equal(1, Lying("$animal_fish1", me.transform.position));
            }
            finally { Set(Spearfishing.Enabled, false); Leave(); }
        }

        [Fact]
        public void TheGroundUnderfootChangesSpeedStaminaJumpCarryAndCartsByStrengthAndRainMakesMud()
        {
            Host();
            Player me = Player.m_localPlayer;
            me.m_waterLevel = -100f;
            SEMan effects = me.GetSEMan();
            // Moves the player, runs 0.6 seconds, then feeds speed 5, run drain 10 and jump 10
            // through the status effects. It returns them rounded to three places along with the
            // max carry weight.
            float[] Moves(Vector3 at)
            {
                me.transform.position = at;
                Engine.RunSeconds(0.6f);
                float speed = 5f, drain = 10f;
                Vector3 jump = Vector3.up * 10f;
                effects.ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
                effects.ModifyRunStaminaDrain(10f, ref drain, Vector3.forward);
                effects.ApplyStatusEffectJumpMods(ref jump);
                return new[] { (float)System.Math.Round(speed, 3), (float)System.Math.Round(drain, 3), (float)System.Math.Round(jump.y, 3), me.GetMaxCarryWeight() };
            }
            try
            {
                // A dirt path the hoe lays in front of the player.
                Equip(me, "Hoe");
                // Selects the hoe's path piece and taps the mouse to lay dirt at place distance in
                // front of the player; that point is the path.
                PieceTable hoe = me.GetBuildTool();
                me.SetSelectedPiece(hoe.m_pieces.FindIndex(p => p.name == "path"));
                Input.Tap(KeyCode.Mouse0); Engine.Run(2);
                Vector3 path = me.transform.position + me.transform.forward * me.m_placeDistance;
                // At the default strength a dirt path changes nothing.
                Assert.Equal(new[] { 5f, 10f, 10f, 300f }, Moves(path));
                Set(GroundEffects.Strength, 2f);
                // At Strength 2 the path lifts speed from 5 to 6, cuts drain from 10 to 6 and adds
                // 100 carry weight, 300 to 400; jump is unchanged.
                Assert.Equal(new[] { 6f, 6f, 10f, 400f }, Moves(path));
                // A cart on the path weighs less than on the grass beside it.
                Vagon cart = Spawn<Vagon>("Cart", path);
                cart.m_body = cart.gameObject.AddComponent<Rigidbody>();
                Engine.Run(2);
                Assert.Equal(12f, cart.m_body.mass, 3);
                cart.transform.position = path + new Vector3(0f, 0f, 8f);
                Engine.Run(2);
                Assert.Equal(20f, cart.m_body.mass, 3);
                // Rain turns the dirt to mud.
                EnvMan.instance.m_debugEnv = "Rain";
                Assert.Equal(new[] { 3.5f, 16f, 4f, 300f }, Moves(path));
                EnvMan.instance.m_debugEnv = "";
                // A wooden floor, the mountain's snow, the Deep North's deep snow, the grass of the Meadows.
                WearNTear floor = Spawn<WearNTear>("wood_floor", new Vector3(40f, -0.5f, 40f));
                floor.gameObject.AddComponent<BoxCollider>();
                floor.gameObject.layer = LayerMask.NameToLayer("piece");
                Assert.Equal(new[] { 5.5f, 10f, 10f, 300f }, Moves(new Vector3(40f, 0f, 40f)));
                Assert.Equal(new[] { 4f, 14f, 6f, 300f }, Moves(new Vector3(3500f, 0f, 0f)));
                Assert.Equal(new[] { 3f, 18f, 2f, 300f }, Moves(new Vector3(0f, 0f, 9500f)));
                Assert.Equal(new[] { 5f, 10f, 10f, 300f }, Moves(new Vector3(60f, 0f, 60f)));
            }
            finally { Set(GroundEffects.Strength, 0f); if (EnvMan.instance != null) EnvMan.instance.m_debugEnv = ""; Leave(); }
        }

        [Fact]
        public void TheTrainingYardTeachesHitsAndBlocksUpToItsCapLessAsABoutGoesOnNotWhileIdleAndSumsUpTheBout()
        {
            Host();
            Player me = Player.m_localPlayer;
            Skills skills = me.GetSkills();
            Skills.Skill swords = skills.GetSkill(Skills.SkillType.Swords);
            // The dummy stands 2 m ahead with the TrainingDummy faction and a billion health, so
            // it never dies during the bout.
            Character dummy = Spawn<Character>("TrainingDummy", me.transform.position + me.transform.forward * 2f);
            dummy.m_faction = Character.Faction.TrainingDummy;
            dummy.SetHealth(1e9f);
            Equip(me, "SwordIron");
            // Hits the dummy for 10 as the player. It returns the Swords gain as level change
            // times 1000 plus accumulator change, so a hit that completes a level still reads as a
            // gain.
            float Strike()
            {
                float level = swords.m_level, was = swords.m_accumulator;
                HitData hit = new HitData(10f);
                hit.SetAttacker(me);
                dummy.Damage(hit);
                Engine.Run(1);
                return (swords.m_level - level) * 1000f + swords.m_accumulator - was;
            }
            try
            {
                // Before the yard settings the dummy teaches nothing.
                Assert.Equal(0f, Strike());
                // With a cap of 3 and a pace of 3, forty hits take Swords to 3, and the next hit
                // teaches nothing past the cap.
                Set(TrainingYard.SkillCap, 3);
                Set(TrainingYard.XpMultiplier, 3f);
                Engine.Run(2);
                for (int i = 0; i < 40; i++) Strike();
                Assert.Equal(3f, swords.m_level);
                Assert.Equal(0f, Strike());
                // The HUD counter MP_TrainingCounter exists while a bout runs and shows damage per
                // second.
                Text counter = Hud.instance.m_rootObject.GetComponentsInChildren<Text>(true).Single(t => t.name == "MP_TrainingCounter");
                Assert.EndsWith(" damage per second", counter.text);
                // Ten seconds without a hit end the bout with its summary.
                Engine.RunSeconds(11f);
                Assert.Equal("Training: 41 hits, 410 damage per second, Swords +3.", LastMessage());
                Assert.True(counter == null);

                // A fresh bout teaches at the yard's pace, the fifty-first hit half that.
                Set(TrainingYard.SkillCap, 50);
                swords.m_level = 40f;
                swords.m_accumulator = 0f;
                Assert.Equal(3f, Strike(), 3);
                for (int i = 0; i < 49; i++) Strike();
                Assert.Equal(1.5f, Strike(), 3);
                // A minute standing still, and the dummy teaches nothing until the player moves (the new bout's second hit).
                Engine.RunSeconds(61f);
                Assert.Equal(0f, Strike());
                me.transform.position += Vector3.right * 0.5f;
                Engine.Run(1);
                Assert.Equal(3f / 1.02f, Strike(), 3);

                // Blocking with the dummy close in front teaches blocking.
                me.transform.position = dummy.transform.position - me.transform.forward * 2f;
                // Holding the block button 2.5 seconds with the dummy 2 m in front trains
                // Blocking. finally also releases the button in case an assert throws first.
                Input.Press(KeyCode.Mouse1);
                Engine.RunSeconds(2.5f);
                Input.Release(KeyCode.Mouse1);
                Assert.True(skills.GetSkillLevel(Skills.SkillType.Blocking) + skills.GetSkill(Skills.SkillType.Blocking).m_accumulator > 0f);
            }
            finally { Input.Release(KeyCode.Mouse1); Set(TrainingYard.SkillCap, 0); Set(TrainingYard.XpMultiplier, 1f); Leave(); }
        }

        [Fact]
        public void ALeviathanThatLeftOrWasMinedOutRisesAgainWhereItLayOnceNobodyHasBeenNearForItsDays()
        {
            Host();
            Player me = Player.m_localPlayer;
            // Inside this test, Lying shadows the loot-counting helper. It places a leviathan
            // prefab at z 600 turned 90 degrees, so position and facing can be checked after it
            // rises.
            Leviathan Lying(string name, float x) => Object.Instantiate(Prefab(name), new Vector3(x, 0f, 600f), Quaternion.Euler(0f, 90f, 0f)).GetComponent<Leviathan>();
            // Lists leviathans by prefab name, so sea and lava ones are counted apart.
            Leviathan[] Risen(string name) => Object.FindObjectsOfType<Leviathan>().Where(l => Utils.GetPrefabName(l.gameObject) == name).ToArray();
            // Moves net time forward by days times the day length, then runs six seconds so the
            // return check sees the new time.
            void DaysPass(float days)
            {
                ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + days * EnvMan.instance.m_dayLengthSec);
                Engine.RunSeconds(6f);
            }
            try
            {
                // Off: one that leaves stays gone.
                Leviathan gone = Lying("Leviathan", 500f);
                // With LeviathanReturn off, the one that leaves is not recorded, so it never rises
                // later.
                Engine.Run(2);
                gone.Leave();
                Engine.Run(2);
                // Sea leviathans rise after one day here, and lava ones after the 2 days from
                // PlaceDays. One is mined out with a 1000 pickaxe hit and one leaves. Both are
                // gone, and a per-world file appears in the BepInEx config folder.
                Set(LeviathanReturn.Enabled, true);
                Set(WorldRecovery.PlaceDays, "LeviathanLava=2");
                Leviathan sea = Lying("Leviathan", 600f), lava = Lying("LeviathanLava", 700f);
                Engine.Run(2);
                sea.GetComponent<MineRock5>().Damage(new HitData { m_damage = new HitData.DamageTypes { m_pickaxe = 1000f } });
                lava.Leave();
                Engine.Run(2);
                Assert.Empty(Object.FindObjectsOfType<Leviathan>());
                Assert.True(System.IO.File.Exists(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "midgardplus-leviathans-" + ZNet.instance.GetWorldName() + ".txt")));

                // A day on, the sea's rises where it lay, whole; the lava's waits its two days.
                DaysPass(1.1f);
                // After 1.1 days the sea one rises where it lay, at 600, 0, 600, facing 90
                // degrees, with full health of 500 though it was mined out. The lava one, waiting
                // two days, is not back.
                Leviathan back = Assert.Single(Risen("Leviathan"));
                Assert.Equal(new Vector3(600f, 0f, 600f), back.transform.position);
                Assert.Equal(90f, back.transform.eulerAngles.y, 2);
                Assert.Equal(500f, back.GetComponent<MineRock5>().m_health);
                Assert.Empty(Risen("LeviathanLava"));
                // Never under what a player built within 30 m; once it is gone, up it comes.
                Piece dock = Spawn<Piece>("wood_pole2", new Vector3(720f, 0f, 600f));
                dock.SetCreator(me.GetPlayerID());
                DaysPass(2f);
                Assert.Empty(Risen("LeviathanLava"));
                Object.DestroyImmediate(dock.gameObject);
                Engine.RunSeconds(6f);
                Assert.Single(Risen("LeviathanLava"));

                // A player near keeps the days from passing; the wait starts once they are away.
                back.Leave();
                // The player 50 m from the sea spot stops the days counting. Six seconds after
                // moving away are not enough; only 1.1 days later does it rise.
                Engine.Run(2);
                me.transform.position = new Vector3(650f, 0f, 600f);
                DaysPass(2f);
                Assert.Empty(Risen("Leviathan"));
                me.transform.position = Vector3.zero;
                Engine.RunSeconds(6f);
                Assert.Empty(Risen("Leviathan"));
                DaysPass(1.1f);
                Assert.Single(Risen("Leviathan"));
            }
            finally
            {
                // Leviathans still in the scene are added to Made, like the objects spawned by
                // other tests.
                Set(LeviathanReturn.Enabled, false); Set(WorldRecovery.PlaceDays, "");
                foreach (Leviathan l in Object.FindObjectsOfType<Leviathan>()) Made.Add(l.gameObject);
                Leave();
            }
        }
    }
}
