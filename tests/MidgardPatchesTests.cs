// Tests of 002_MidgardPlus's Patches/ jobs, each run through the plugin as the host loads it: world
// rates, vitals, growth, water use, workbench, hover text, terrain tools, groups and the rest.
using System;
using System.Collections.Generic;
using System.Linq;
using MidgardPlus;
using MidgardPlus.Content;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public partial class MidgardPatchesTests
    {
        /// <summary>
        /// The fixture shared through the "game" collection; the tests read the host's log lines
        /// from its Logs and use it to join a server.
        /// </summary>
        private readonly Game game;
        public MidgardPatchesTests(Game game) { this.game = game; }

        private static Player StartHost(string name)
        {
            // Starts this process as host on a free port under the given name and runs three
            // frames so the local player exists before it is returned.
            GameStart.Start(GameStart.Role.Host, Game.FreePort(), name);
            Engine.Run(3);
            return Player.m_localPlayer;
        }

        /// <summary>Leaves the game and clears what the test put in the world.</summary>
        private static void Stop()
        {
            GameStart.Stop();
            // Every object carrying a ZNetView is destroyed at once, so walls, chests and
            // creatures spawned by one test are gone before the next; the final frame lets the
            // destruction settle.
            foreach (ZNetView view in UnityEngine.Object.FindObjectsOfType<ZNetView>()) UnityEngine.Object.DestroyImmediate(view.gameObject);
            Engine.Run(1);
        }

        /// <summary>Runs frames until the plugin has seen a changed setting and every part has re-applied it (spread over frames).</summary>
        private static void Settle()
        {
            Engine.Run(1);
            // Keeps running frames while ConfigSync reports it is still pumping, capped at 100 so
            // a pump that never ends cannot hang the test.
            for (int i = 0; i < 100 && ConfigSync.Pumping; i++) Engine.Run(1);
        }

        /// <summary>Sets a setting for the body of a test (the plugin sees the change on its next frame), then puts it back.</summary>
        private static void With<T>(Synced<T> setting, T value, Action body)
        {
            // The old value is kept so the finally block can restore it when the body throws;
            // Settle runs on both sides so the body sees the new value applied and the code after
            // sees the old one.
            T was = setting.Entry.Value;
            setting.Entry.Value = value;
            Settle();
            try { body(); }
            finally { setting.Entry.Value = was; Settle(); }
        }

        private static ItemDrop.ItemData Item(string name, int stack = 1)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            // Clone copies the prefab's item data so stack, durability and the like stay with this
            // item; m_dropPrefab points back at the prefab the item came from.
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            // Its own shared data, so what a test changes stays with this item.
            item.m_shared = (ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(item.m_shared, null);
            return item;
        }

        private static T Spawn<T>(string name, Vector3 at, params Type[] more) where T : Component
        {
            // The object is active from the start, so each component wakes as it is added, before
            // the caller can set any field; Make covers the case where fields must be set first.
            GameObject go = new GameObject(name);
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            foreach (Type t in more) go.AddComponent(t);
            // Components named in more are added first, so when T is one of them or is already
            // present it is returned rather than added a second time; Spawn<Tameable>(…,
            // typeof(Character)) gets Character before Tameable.
            return go.GetComponent<T>() ?? go.AddComponent<T>();
        }

        /// <summary>Puts the item itself into the bag (AddItem would add a copy).</summary>
        private static ItemDrop.ItemData Give(Player player, ItemDrop.ItemData item)
        {
            Inventory bag = player.GetInventory();
            // Scans row by row, left to right, and places the item in the first empty cell: (0,0),
            // then (1,0), and so on.
            for (int y = 0; y < bag.GetHeight(); y++)
                for (int x = 0; x < bag.GetWidth(); x++)
                    if (bag.GetItemAt(x, y) == null) { Assert.True(bag.AddItem(item, new Vector2i(x, y))); return item; }
            // Reached only when every cell of the bag holds an item.
            throw new InvalidOperationException("the bag is full");
        }

        /// <summary>An object made the way a prefab is: its fields set before it wakes.</summary>
        private static T Make<T>(string name, Vector3 at, Action<T> setup) where T : Component
        {
            GameObject go = new GameObject(name);
            // Inactive, so no component wakes while it is added; setup runs first and activating
            // the object then wakes it with the fields already in place.
            go.SetActive(false);
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            T component = go.AddComponent<T>();
            setup(component);
            go.SetActive(true);
            return component;
        }

        /// <summary>
        /// Writes a non-public field by name through Harmony's AccessTools, looked up from the type
        /// given as TObj.
        /// </summary>
        private static void SetField<TObj>(TObj target, string field, object value) =>
            HarmonyLib.AccessTools.Field(typeof(TObj), field).SetValue(target, value);

        [Fact]
        public void VitalsRegenBaseStatsComfortRestAndWakingFollowTheSettings()
        {
            Player player = StartHost("Vital");
            // A status effect that halves health and eitr regen, so the setting multipliers below
            // scale a value that is not 1.
            SE_Stats tired = ScriptableObject.CreateInstance<SE_Stats>();
            tired.name = "Tired";
            tired.m_healthRegenMultiplier = 0.5f;
            tired.m_eitrRegenMultiplier = 0.5f;
            player.GetSEMan().AddStatusEffect(tired);
            float health = 1f, eitr = 1f;
            // Health regen: the effect's 0.5 times the setting's 2 gives back the starting 1.
            // Eitr: 0.5 times -3 would be -1.5, and the asserted 0 shows the result is held at
            // zero.
            With(Plugin.HealthRegenMultiplier, 2f, () => { player.GetSEMan().ModifyHealthRegen(ref health); });
            With(Plugin.EitrRegenMultiplier, -3f, () => { player.GetSEMan().ModifyEitrRegen(ref eitr); });
            Assert.Equal(1f, health);
            Assert.Equal(0f, eitr);

            // Base stats: +25 health on top of the food, floors for a negative bonus.
            ItemDrop.ItemData food = Item("Raspberry");
            // A raspberry made to give 10 health and 20 regen, on its own copy of the shared data
            // so the prefab stays as it was.
            food.m_shared.m_food = 10f;
            food.m_shared.m_foodRegen = 20f;
            player.EatFood(food);
            With(Plugin.BaseHealthBonus, 25f, () =>
            {
                player.UpdateFood(0f, true);
                // The game's base 25, the food's 10 and the bonus of 25 make 60; UpdateFood with
                // force on recalculates the maximum at once.
                Assert.Equal(25f + 10f + 25f, player.GetMaxHealth());
            });
            // After the setting is restored, the food total is still 10, so the bonus goes to
            // maximum health and not into the food value.
            player.GetTotalFoodValue(out float hp, out _, out _);
            Assert.Equal(10f, hp);

            // Smooth regen: the lump every 10 s becomes a step each second.
            player.UpdateFood(0f, true);
            player.SetHealth(1f);
            With(Plugin.SmoothHealthRegen, true, () =>
            {
                // The first half second adds nothing; the second half completes a one-second step.
                player.UpdateFood(0.5f, false);
                Assert.Equal(1f, player.GetHealth());
                player.UpdateFood(0.5f, false);
                // 20 regen a 10 s tick at the Tired effect's 0.5: 1 a second.
                Assert.Equal(2f, player.GetHealth(), 3);
                for (int i = 0; i < 30; i++) player.UpdateFood(0.5f, false);
                Assert.Equal(17f, player.GetHealth(), 3);
            });
            player.SetHealth(1f);
            // The game's own lump: 10 s after the last smooth step (its timer had run half a second).
            for (int i = 0; i < 18; i++) player.UpdateFood(0.5f, false);
            // 18 half seconds are 9 s, and with the half second already on the timer that is 9.5
            // s: no lump yet.
            Assert.Equal(1f, player.GetHealth());
            player.UpdateFood(0.5f, false);
            // The 19th half step reaches 10 s and heals 20 × 0.5 = 10 in one lump, 1 to 11.
            Assert.Equal(11f, player.GetHealth());

            // Comfort: a wider search, a bonus level, a longer rest.
            Piece bench = Spawn<Piece>("bench", new Vector3(15f, 0f, 0f));
            // A bench of comfort 1 placed 15 m from the origin where the level is measured.
            bench.m_comfort = 1;
            // At 15 m the bench lies outside the plain search, so the level stays at 1.
            Assert.Equal(1, SE_Rested.CalculateComfortLevel(false, Vector3.zero));
            SE_Rested rested = ScriptableObject.CreateInstance<SE_Rested>();
            rested.m_baseTTL = 300f;
            rested.m_TTLPerComfortLevel = 60f;
            rested.m_character = player;
            // Nested so the three settings are in force together; they are restored innermost
            // first.
            With(Plugin.ComfortRangeMultiplier, 2f, () => With(Plugin.ComfortLevelBonus, 3, () => With(Plugin.RestedDurationMultiplier, 2f, () =>
            {
                // Doubling the range reaches the bench: 1 base, 1 from the bench and 3 bonus make
                // 5.
                Assert.Equal(1 + 1 + 3, SE_Rested.CalculateComfortLevel(false, Vector3.zero));
                rested.UpdateTTL();
                // Base 300 doubled is 600 and 60 a level doubled is 120, so 600 + 5 × 120 = 1200;
                // m_baseTTL still reads 300, so the field itself is not rewritten.
                Assert.Equal(600f + 5 * 120f, rested.m_ttl);
                Assert.Equal(300f, rested.m_baseTTL);
            })));

            // Waking from sleep restores everything; falling asleep does not.
            player.SetHealth(2f);
            // Health 2 and 80 stamina spent, so waking has something to restore and falling asleep
            // can be seen to leave it.
            player.UseStamina(80f);
            With(Plugin.WakeFullyRestored, true, () =>
            {
                player.SetSleeping(true);
                Assert.Equal(2f, player.GetHealth());
                player.SetSleeping(false);
                Assert.Equal(player.GetMaxHealth(), player.GetHealth());
                Assert.Equal(player.GetMaxStamina(), player.GetStamina());
                Assert.Contains(game.Logs, l => l == "MidgardPlus: Woke up fully restored.");
            });
            Stop();
        }

        [Fact]
        public void WetEffectCanLoseItsPenaltyOrNeverLandAndExtensionsReachFarther()
        {
            Player player = StartHost("Rainy");
            // A wet effect with a 15% slow and half stamina regen, as the game's own has.
            SE_Wet wet = ScriptableObject.CreateInstance<SE_Wet>();
            wet.name = "Wet";
            wet.m_speedModifier = -0.15f;
            wet.m_staminaRegenMultiplier = 0.5f;
            // With "Never applied" AddStatusEffect returns null: the effect is refused outright.
            With(Plugin.WetEffect, "Never applied", () => Assert.Null(player.GetSEMan().AddStatusEffect(wet)));
            StatusEffect on = null;
            With(Plugin.WetEffect, "No penalty", () =>
            {
                on = player.GetSEMan().AddStatusEffect(wet);
                // Speed 5 and regen 10 must come back unchanged while the effect is on under "No
                // penalty".
                float speed = 5f, regen = 10f;
                ((SE_Wet)on).ModifySpeed(5f, ref speed);
                ((SE_Wet)on).ModifyStaminaRegen(ref regen);
                Assert.Equal((5f, 10f), (speed, regen));
            });
            float slowed = 5f;
            ((SE_Wet)on).ModifySpeed(5f, ref slowed);
            Assert.Equal(4.25f, slowed, 3);

            // Made with a range of 5 before it wakes, as a prefab instance would be.
            StationExtension extension = Make<StationExtension>("piece_chopping_block", Vector3.zero, e => e.m_maxStationDistance = 5f);
            With(Plugin.WorkbenchExtensionRangeMultiplier, 2f, () =>
            {
                // The existing extension's range is doubled in place, 5 to 10.
                Assert.Equal(10f, extension.m_maxStationDistance);
                StationExtension late = Spawn<StationExtension>("piece_chopping_block", Vector3.one);
                // An extension spawned awake with no range of its own reads 0, as 0 doubled is
                // still 0.
                Assert.Equal(0f, late.m_maxStationDistance);
            });
            // Restoring the setting returns the same extension to its own 5.
            Assert.Equal(5f, extension.m_maxStationDistance);
            Stop();
        }

        [Fact]
        public void GrowthTamingGrowUpPregnancyAndBreedingCapsScaleByTheSettings()
        {
            StartHost("Rancher");
            // Taming: a multiplier of 2 counts half the progress.
            Tameable wolf = Spawn<Tameable>("Wolf", Vector3.zero, typeof(Character));
            // A taming time of 100 s, so remaining time is read against that.
            wolf.m_tamingTime = 100f;
            With(Plugin.TamingTimeMultiplier, 2f, () => wolf.DecreaseRemainingTime(10f));
            // Progress of 10 counts as 10 / 2 = 5, leaving 100 − 5 = 95.
            Assert.Equal(95f, wolf.GetRemainingTime());
            With(Plugin.TamingTimes, "Wolf=0.5", () => wolf.DecreaseRemainingTime(10f));
            // The per-type 0.5 for Wolf counts 10 / 0.5 = 20, so 95 − 20 = 75.
            Assert.Equal(75f, wolf.GetRemainingTime());

            // Grow up and pregnancy: the per-type list halves the time, the field is put back.
            GameObject adult = new GameObject("Boar");
            // The grown form is kept inactive, so the copy made when the piglet grows does not
            // wake on its own.
            adult.SetActive(false);
            Growup piglet = Spawn<Growup>("Boar_piggy", Vector3.zero);
            piglet.m_grownPrefab = adult;
            piglet.m_growTime = 100f;
            // One frame gives the view its ZDO before the spawn time is set 60 s back.
            Engine.Run(1);
            piglet.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().AddSeconds(-60).Ticks);
            piglet.GrowUpdate();
            // 60 s of a 100 s grow time: still a piglet.
            Assert.False(piglet == null);
            // Halved to 50 s, 60 s is past, so GrowUpdate replaces the piglet; it is gone after
            // the next frame.
            With(Plugin.AnimalGrowUpTimes, "Boar=0.5", () => piglet.GrowUpdate());
            Engine.Run(1);
            Assert.True(piglet == null);

            Procreation sow = Spawn<Procreation>("Boar", new Vector3(50f, 0f, 0f), typeof(Character));
            sow.m_pregnancyDuration = 100f;
            // A cap of 1 creature within 10 m.
            sow.m_maxCreatures = 1;
            sow.m_totalCheckRange = 10f;
            sow.Procreate();
            // At the cap of 1 the sow stays not pregnant; doubled to 2 she becomes pregnant, and
            // m_maxCreatures still reads 1 afterwards, so the field itself is not changed.
            Assert.False(sow.IsPregnant());
            With(Plugin.BreedingLimitMultiplier, 2f, () => sow.Procreate());
            Assert.True(sow.IsPregnant());
            Assert.Equal(1, sow.m_maxCreatures);
            // Pregnant 60 s ago of a 100 s duration: not due.
            sow.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().AddSeconds(-60).Ticks);
            Assert.False(sow.IsDue());
            // Halved to 50 s, 60 s is past and she is due; the duration field is 100 again
            // afterwards.
            With(Plugin.BreedingTimes, "Boar=0.5", () => Assert.True(sow.IsDue()));
            Assert.Equal(100f, sow.m_pregnancyDuration);

            // Crops and bushes: the default times the per-type list, at least a second.
            Plant carrot = Spawn<Plant>("sapling_carrot", new Vector3(0f, 0f, 60f));
            // Both grow-time bounds set to 4000 s, so the per-type 0.5 gives 2000.
            carrot.m_growTime = carrot.m_growTimeMax = 4000f;
            With(Plugin.CropGrowTimes, "sapling_carrot=0.5", () => Assert.Equal(2000f, carrot.GetGrowTime()));
            // 4000 × 0.0001 is 0.4 s, raised to the one-second floor.
            With(Plugin.PlantGrowTimeMultiplier, 0.0001f, () => Assert.Equal(1f, carrot.GetGrowTime()));
            Pickable bush = Spawn<Pickable>("Pickable_Raspberry", new Vector3(0f, 0f, 70f));
            // A 10-minute respawn, picked 8 minutes ago: not yet due.
            bush.m_respawnTimeMinutes = 10f;
            bush.SetPicked(true);
            bush.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().AddMinutes(-8).Ticks);
            // The component's private m_pickedTime is set to the same 8 minutes back as the ZDO,
            // so both records agree.
            SetField(bush, "m_pickedTime", ZNet.instance.GetTime().AddMinutes(-8).Ticks);
            Assert.False(bush.ShouldRespawn());
            // The list's Raspberry entry applies to this Pickable_Raspberry; halved to 5 minutes,
            // 8 are past. The field still reads 10 after.
            With(Plugin.BushRegrowTimes, "Raspberry=0.5", () => Assert.True(bush.ShouldRespawn()));
            Assert.Equal(10f, bush.m_respawnTimeMinutes);
            Stop();
        }

        [Fact]
        public void InDeepWaterEatingIsRefusedAndWeaponsComeOutOnlyWithTheSwitch()
        {
            Player player = StartHost("Swimmer");
            // In deep water: the sea's surface is at -10.
            player.transform.position = new Vector3(0f, -12f, 0f);
            ItemDrop.ItemData sword = Give(player, Item("SwordBronze"));
            ItemDrop.ItemData berry = Item("Raspberry");
            // Marked consumable so CanConsumeItem judges the berry as food.
            berry.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            // Before the swim timer is zeroed the berry can be eaten.
            Assert.True(player.CanConsumeItem(berry));
            // A swim timer of 0 makes the game count the player as swimming.
            SetField<Character>(player, "m_swimTimer", 0f);

            Assert.False(player.CanConsumeItem(berry));
            // The refusal shows a centre message with the plugin's own localized text.
            Assert.Contains(MessageHud.instance.m_shown, m => m.type == MessageHud.MessageType.Center && m.text == Loc.T("newest_no_eating_swimming"));
            // With the setting on the same berry can be eaten while swimming.
            With(Plugin.UseItemsInWater, true, () => Assert.True(player.CanConsumeItem(berry)));

            // Swimming, equipping the sword is refused.
            Assert.False(player.EquipItem(sword));
            With(Plugin.WeaponsInWater, true, () =>
            {
                Assert.True(player.EquipItem(sword));
                player.UpdateEquipment();
                // With the switch on, the sword stays in the right hand through UpdateEquipment
                // while the player still swims.
                Assert.Same(sword, player.GetRightItem());
                Assert.True(player.IsSwimming());
            });
            player.UpdateEquipment();
            // With the switch off again, UpdateEquipment takes the sword out of the hand.
            Assert.Null(player.GetRightItem());
            Stop();
        }

        /// <summary>A workbench in front of the player, used (so the crafting window is open at it), and a recipe it makes.</summary>
        private static Recipe AtWorkbench(Player player, string makes, string from)
        {
            // The bench stands 2 m ahead of the player, within reach for the Interact below.
            CraftingStation bench = Spawn<CraftingStation>("piece_workbench", new Vector3(0f, 0f, 2f));
            bench.m_name = "$piece_workbench";
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + makes;
            recipe.m_item = ObjectDB.instance.GetItemPrefab(makes).GetComponent<ItemDrop>();
            recipe.m_craftingStation = bench;
            // The recipe makes the named item from 2 of the other item.
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(from).GetComponent<ItemDrop>(), m_amount = 2 } };
            // Added to ObjectDB so the crafting window at this bench lists the recipe.
            ObjectDB.instance.m_recipes.Add(recipe);
            Assert.True(bench.Interact(player, false, false));
            Assert.True(InventoryGui.IsVisible());
            // Selected directly so the craft and repair buttons act on this recipe without a click
            // in the list.
            InventoryGui.instance.m_selectedRecipe = recipe;
            return recipe;
        }

        private static ItemDrop.ItemData Worn(Player player, string name, float durability)
        {
            ItemDrop.ItemData item = Item(name);
            item.m_shared.m_useDurability = true;
            item.m_durability = durability;
            // The column is the count of items already in the bag, on row 3, so each worn item
            // gets its own cell: with an empty bag the first lands at (0,3) and the next at (1,3).
            Assert.True(player.GetInventory().AddItem(item, new Vector2i(player.GetInventory().GetAllItems().Count, 3)));
            return item;
        }

        [Fact]
        public void WorkbenchRepairsEverythingAtOnceOrOnOpeningAndSetsTheCraftSeveralAmount()
        {
            Player player = StartHost("Smith");
            // A setting of 1 leaves the amount at 2; 25 is used as given.
            With(Plugin.MultiCraftAmount, 1, () => Assert.Equal(2, InventoryGui.instance.m_multiCraftAmount));
            With(Plugin.MultiCraftAmount, 25, () => Assert.Equal(25, InventoryGui.instance.m_multiCraftAmount));

            ItemDrop.ItemData a = Worn(player, "SwordBronze", 10f), b = Worn(player, "Hoe", 5f), c = Worn(player, "Cultivator", 1f);
            AtWorkbench(player, "Stone", "Wood");
            // One press mends one item: the sword at 10 goes to 100 while the hoe at 5 and the
            // cultivator at 1 stay worn.
            InventoryGui.instance.OnRepairPressed();
            Assert.Equal(new[] { 100f, 5f, 1f }, new[] { a.m_durability, b.m_durability, c.m_durability });
            // With everything at once, the next press mends the other two together.
            With(Plugin.RepairEverythingAtOnce, true, () => InventoryGui.instance.OnRepairPressed());
            Assert.Equal(new[] { 100f, 100f, 100f }, new[] { a.m_durability, b.m_durability, c.m_durability });

            // Opening the bag alone waits; opening a station repairs once.
            InventoryGui.instance.Hide();
            // Two items worn to 3 again so the repair on opening has work.
            a.m_durability = b.m_durability = 3f;
            With(Plugin.RepairOnOpeningAStation, true, () =>
            {
                // Opening the bag with no station set does not repair.
                InventoryGui.instance.Show(null);
                InventoryGui.instance.UpdateRepair();
                Assert.Equal(3f, a.m_durability);
                // Setting a crafting station counts as opening one, and the next UpdateRepair
                // mends both items.
                player.SetCraftingStation(UnityEngine.Object.FindObjectsOfType<CraftingStation>().First());
                InventoryGui.instance.UpdateRepair();
                Assert.Equal(new[] { 100f, 100f }, new[] { a.m_durability, b.m_durability });
                // Worn again at the same opening, further updates leave it at 3: the repair runs
                // once per opening.
                a.m_durability = 3f;
                InventoryGui.instance.UpdateRepair();
                Assert.Equal(3f, a.m_durability);
            });
            Stop();
        }

        [Fact]
        public void CraftQueueRepeatsTheCraftAndStopsOnMaterialsOrCancelWithTheCountMade()
        {
            Player player = StartHost("Crafter");
            // 20 wood at 2 a stone is enough for 10 stones.
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 20);
            AtWorkbench(player, "Stone", "Wood");
            string Stones() => player.GetInventory().CountItems("$item_stone").ToString();
            With(Plugin.CraftingQueueAmount, 3, () =>
            {
                // A queue of 3 uses 6 wood and leaves 14; 10 s is time enough for the three
                // crafts.
                InventoryGui.instance.OnCraftPressed();
                Engine.RunSeconds(10f);
                Assert.Equal("3", Stones());
                Assert.Contains(MessageHud.instance.m_shown, m => m.text == "Crafting queue done: 3 made.");

                // 14 wood left: 7 crafts of a 10-long queue, then out of materials.
                With(Plugin.CraftingQueueAmount, 10, () =>
                {
                    InventoryGui.instance.OnCraftPressed();
                    Engine.RunSeconds(25f);
                });
                // 3 from the first queue plus 7 from the second make 10.
                Assert.Equal("10", Stones());
                Assert.Contains(MessageHud.instance.m_shown, m => m.text == "Crafting queue stopped after 7: out of materials, 3 left.");
            });
            // 20 more wood so the cancel case has materials.
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 20);
            With(Plugin.CraftingQueueAmount, 5, () =>
            {
                InventoryGui.instance.OnCraftPressed();
                Engine.RunSeconds(5f);
                // Cancelled after 5 s with 2 made: 10 + 2 = 12 stones, 3 of the 5 left.
                InventoryGui.instance.OnCraftCancelPressed();
                Engine.RunSeconds(5f);
            });
            Assert.Equal("12", Stones());
            Assert.Contains(MessageHud.instance.m_shown, m => m.text == "Crafting queue cancelled after 2, 3 left.");
            Stop();
        }

        [Fact]
        public void HoverStatsFermenterAndGrowTimersAndAnimalStatusAddTheirLines()
        {
            Player player = StartHost("Looker");
            GameObject woodDrop = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wood"), new Vector3(0f, 0f, 30f), Quaternion.identity);
            ItemDrop wood = woodDrop.GetComponent<ItemDrop>();
            // The drop gets its own item data, so setting its stack to 30 touches only this drop.
            wood.m_itemData = wood.m_itemData.Clone();
            wood.m_itemData.m_stack = 30;
            Container chest = Spawn<Container>("piece_chest_wood", new Vector3(0f, 0f, 32f));
            // A chest with wood and stone, whose slot count and item totals the hover line
            // reports.
            chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 80);
            chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 5);
            Character troll = Spawn<Character>("Troll", new Vector3(0f, 0f, 34f));
            troll.m_name = "$enemy_troll";
            troll.SetLevel(3);
            CraftingStation bench = Spawn<CraftingStation>("piece_workbench", new Vector3(0f, 0f, 1f));
            bench.m_name = "$piece_workbench";
            // The wood's text is saved before the setting, and the troll shows nothing at all
            // without it.
            string before = wood.GetHoverText();
            Assert.Equal("", troll.GetHoverText());
            With(Plugin.HoverStats, true, () =>
            {
                // The main switch alone leaves item text as it was; each kind must also be on.
                Assert.Equal(before, wood.GetHoverText());
                // The per-player options for each kind are on only inside this block and are
                // turned off in finally.
                foreach (PlayerOption<bool> kind in new[] { Plugin.HoverStatsItems, Plugin.HoverStatsContainers, Plugin.HoverStatsCreatures, Plugin.HoverStatsStations, Plugin.HoverStatsPieces })
                    kind.Entry.Value = true;
                try
                {
                    int stack = wood.m_itemData.m_shared.m_maxStackSize;
                    // The text up to the first '[' is compared: name and count, then a small grey
                    // line with stack 30 of the maximum and weight 60 for the 30 pieces.
                    Assert.Equal("$item_wood x30\n<color=#C8C0B0><size=14>Stack 30/" + stack + ", Weight 60</size></color>\n", wood.GetHoverText().Substring(0, wood.GetHoverText().IndexOf('[')));
                    Assert.Contains("<size=14>2/24 slots used\n$item_wood x80, $item_stone x5</size>", chest.GetHoverText());
                    // A level-3 troll shows as 2 stars.
                    Assert.Equal("$enemy_troll\n<color=#C8C0B0><size=14>2 stars, Health 10/10</size></color>", troll.GetHoverText());
                    // A lone workbench reads level 1 with no extensions.
                    Assert.Contains("Level 1, 0 extensions", bench.GetHoverText());

                    // The piece under the crosshair: its health and support.
                    GameObject wall = new GameObject("wood_wall");
                    // A wall 2 m ahead of the player, where the crosshair rests.
                    wall.transform.position = player.transform.position + player.transform.forward * 2f;
                    wall.AddComponent<ZNetView>();
                    wall.AddComponent<BoxCollider>();
                    WearNTear wear = wall.AddComponent<WearNTear>();
                    wear.m_supports = true;
                    wear.m_support = 50f;
                    wear.ApplyDamage(25f);
                    // Two frames let the hud pick up the hovered piece; 25 damage on the wall's
                    // 100 health shows as 75%.
                    Engine.Run(2);
                    Assert.Equal("<color=#C8C0B0><size=14>Health 75%, Support 50%</size></color>", Hud.instance.m_hoverName.text);
                }
                finally
                {
                    foreach (PlayerOption<bool> kind in new[] { Plugin.HoverStatsItems, Plugin.HoverStatsContainers, Plugin.HoverStatsCreatures, Plugin.HoverStatsStations, Plugin.HoverStatsPieces })
                        kind.Entry.Value = false;
                }
            });

            // The fermenter: bar and time left, only with the setting.
            Fermenter barrel = Spawn<Fermenter>("fermenter", new Vector3(10f, 0f, 0f));
            barrel.m_name = "$piece_fermenter";
            // A 600 s fermentation started 285 s ago is 47.5% done.
            barrel.m_fermentationDuration = 600.0;
            Assert.True(barrel.AddItem(Item("Raspberry")));
            barrel.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_startTime, ZNet.instance.GetTime().AddSeconds(-285).Ticks);
            // Without the timer the hover text is a single line.
            Assert.DoesNotContain("\n", barrel.GetHoverText());
            With(Plugin.FermenterTimer, true, () =>
            {
                string[] lines = barrel.GetHoverText().Split('\n');
                // 0.475 of a 20-mark bar fills 9 marks, with 11 grey, and the percentage shows as
                // 47.
                Assert.Equal("<color=#E8B04B>|||||||||</color><color=#6B6B6B>|||||||||||</color> 47%", lines[1]);
                // 315 s remain, shown as 5 minutes.
                Assert.StartsWith("Ready in 5 minutes", lines[2]);
                // The text style drops the bar line, leaving two lines.
                With(Plugin.FermenterTimerStyle, "Text", () => Assert.Equal(2, barrel.GetHoverText().Split('\n').Length));
            });

            // Grow timers: a healthy crop's time left; a picked bush's regrow time.
            Plant carrot = Spawn<Plant>("sapling_carrot", new Vector3(0f, 0f, 60f));
            carrot.m_name = "$piece_sapling_carrot";
            // A 4000 s crop and a picked bush with a 100-minute respawn.
            carrot.m_growTime = carrot.m_growTimeMax = 4000f;
            Pickable bush = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Pickable_Raspberry"), new Vector3(0f, 0f, 70f), Quaternion.identity).GetComponent<Pickable>();
            bush.m_respawnTimeMinutes = 100f;
            Engine.Run(1);
            bush.SetPicked(true);
            // A picked bush shows nothing without the setting.
            Assert.Equal("", bush.GetHoverText());
            // Groundwork's own crop hover hint (on by default) adds a line of its own: off while 002's timers are read.
            var groundworkHints = Groundwork.GroundworkPlugin.Settings.Tools.CropHoverHints;
            groundworkHints.Value = Groundwork.CropHoverHintMode.Off;
            try
            {
                With(Plugin.ShowGrowTimers, true, () =>
                {
                    // 4000 s is 66 min 40 s, shown as 1h 06m; the bush's 100 minutes as 1h 40m.
                    Assert.Equal("$piece_sapling_carrot ( $piece_plant_healthy )\nReady in 1h 06m", carrot.GetHoverText());
                    Assert.Equal("$item_raspberries\nRegrows in 1h 40m", bush.GetHoverText());
                });
            }
            finally { groundworkHints.Value = Groundwork.CropHoverHintMode.On; }

            // A wild animal being tamed: its progress under its name.
            Tameable wolf = Spawn<Tameable>("Wolf", new Vector3(20f, 0f, 0f), typeof(Character));
            wolf.GetComponent<Character>().m_name = "$enemy_wolf";
            wolf.m_tamingTime = 100f;
            // 25 of 100 s of taming done.
            wolf.DecreaseRemainingTime(25f);
            Assert.Equal("$enemy_wolf\n( $hud_wild )", wolf.GetHoverText());
            ZDO wolfZdo = wolf.GetComponent<ZNetView>().GetZDO();
            // The expected line is built with AnimalLabels.TamingStatus, so the check is on where
            // the status sits, between the name and the wild tag, not on its wording.
            With(Plugin.ShowTamingProgress, true, () => Assert.Equal("$enemy_wolf\n" + AnimalLabels.TamingStatus(wolf.GetComponent<Character>(), wolf, wolfZdo) + "\n( $hud_wild )", wolf.GetHoverText()));
            Stop();
        }

        [Fact]
        public void CleanupGuardsClearBrokenObjectsAndFaultsAreNamedOnceOrSwallowedForOwnBodies()
        {
            Player player = StartHost("Sweeper");
            // A view that lost its world entry: the scene pass clears it instead of throwing.
            ZNetView broken = Spawn<ZNetView>("Broken", new Vector3(40f, 0f, 0f));
            // Two resets leave the view with no ZDO.
            broken.ResetZDO();
            broken.ResetZDO();
            // A new ZDO is mapped to the view in the scene's private instance table, so
            // RemoveObjects meets a view with no world entry of its own.
            HarmonyLib.AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances")(ZNetScene.instance)[new ZDO(new ZDOID(999L, 999u), Vector3.zero)] = broken;
            ZNetScene.instance.RemoveObjects();
            Engine.Run(1);
            // The broken view is destroyed by the next frame and counted in one log line.
            Assert.True(broken == null);
            Assert.Contains(game.Logs, l => l.StartsWith("MidgardPlus: Cleanup: 1 object(s) had lost their world entry"));

            // A timed effect whose view is gone is destroyed locally.
            TimedDestruction puff = Spawn<TimedDestruction>("vfx_puff", new Vector3(41f, 0f, 0f));
            puff.GetComponent<ZNetView>().ResetZDO();
            // DestroyNow on an effect whose view has no ZDO destroys it here.
            puff.DestroyNow();
            Engine.Run(1);
            Assert.True(puff == null);

            // Floating with no collider skips its update.
            Floating raft = Spawn<Floating>("raft", new Vector3(42f, -1f, 0f));
            raft.CustomFixedUpdate(0.02f);
            // With no collider the fixed update leaves the raft at its height of −1.
            Assert.Equal(-1f, raft.transform.position.y);

            // Equip faults are named, once, and still thrown.
            ItemDrop.ItemData odd = Give(player, Item("SwordBronze"));
            // Null shared data makes EquipItem throw.
            odd.m_shared = null;
            Assert.ThrowsAny<Exception>(() => player.EquipItem(odd));
            Assert.ThrowsAny<Exception>(() => player.EquipItem(odd));
            // Assert.Single shows the second throw was not logged again.
            Assert.Single(game.Logs, l => l.StartsWith("MidgardPlus: Equipping threw while  reached for nothing: NullReferenceException"));

            // A swing that throws: swallowed for this mod's bodies, not for others.
            Humanoid villager = Spawn<Humanoid>("MP_Villager", new Vector3(44f, 0f, 0f));
            // A bare Attack with nothing set up, so the fixed update throws while it swings.
            villager.SetCurrentAttack(new Attack());
            villager.CustomFixedUpdate(0.02f);
            // For the MP_Villager the attack is cleared and logged instead of thrown.
            Assert.Null(villager.GetCurrentAttack());
            Assert.Contains(game.Logs, l => l.StartsWith("MidgardPlus: A MP_Villager threw while it was swinging."));
            Humanoid other = Spawn<Humanoid>("Skeleton", new Vector3(45f, 0f, 0f));
            other.SetCurrentAttack(new Attack());
            // A Skeleton with the same bare attack still gets the NullReferenceException.
            Assert.Throws<NullReferenceException>(() => other.CustomFixedUpdate(0.02f));
            Stop();
        }

        [Fact]
        public void ContainerSizesFloatRulesAndAxeCombosFollowTheSettings()
        {
            StartHost("Sailor");
            With(ContainerSizes.WoodChest, "8x5", () =>
            {
                Container chest = Spawn<Container>("piece_chest_wood", new Vector3(0f, 0f, 50f));
                // "8x5" gives a wood chest 8 columns and 5 rows.
                Assert.Equal((8, 5), (chest.GetInventory().GetWidth(), chest.GetInventory().GetHeight()));
                // A private chest keeps its width of 6 under the wood-chest setting.
                Assert.Equal(6, Spawn<Container>("piece_chest_private", new Vector3(0f, 0f, 51f)).GetInventory().GetWidth());
            });
            // After the restore a new wood chest is 6 wide again.
            Assert.Equal(6, Spawn<Container>("piece_chest_wood", new Vector3(0f, 0f, 52f)).GetInventory().GetWidth());

            // Each call makes a new copy, so every check sees what happens to a fresh drop.
            GameObject Drop(string name) => UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(name), new Vector3(3f, 0f, 50f), Quaternion.identity);
            // By default a stone drop has no Floating.
            Assert.Null(Drop("Stone").GetComponent<Floating>());
            With(FloatRules.Everything, true, () =>
            {
                Assert.NotNull(Drop("Stone").GetComponent<Floating>());
                With(FloatRules.Sinks, "Stone, gear", () =>
                {
                    // The sink list overrides "everything floats": stone sinks, the sword sinks
                    // under the "gear" entry, wood still floats.
                    Assert.Null(Drop("Stone").GetComponent<Floating>());
                    Assert.Null(Drop("SwordBronze").GetComponent<Floating>());
                    Assert.NotNull(Drop("Wood").GetComponent<Floating>());
                });
            });
            // The float list works alone, and lower-case "raspberry" matches the Raspberry drop.
            With(FloatRules.Floats, "raspberry", () => Assert.NotNull(Drop("Raspberry").GetComponent<Floating>()));

            // An axe swing that hits a tree keeps its combo only with the setting.
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData axe = Item("SwordBronze");
            // A sword made to count as an axe.
            axe.m_shared.m_skillType = Skills.SkillType.Axes;
            Attack Swing()
            {
                // The chain is set to reset on a tree or character hit, and the last hit was a
                // tree.
                Attack attack = new Attack { m_resetChainIfHit = DestructibleType.Tree | DestructibleType.Character, m_lastHitType = DestructibleType.Tree };
                attack.Start(player, axe);
                attack.DoMeleeAttack();
                return attack;
            }
            // Without the setting the tree hit breaks the chain.
            Assert.False(Swing().m_chainContinues);
            With(Plugin.AxeCombosOnTrees, true, () =>
            {
                Attack kept = Swing();
                Assert.True(kept.m_chainContinues);
                // With it the chain continues and Tree is cleared from the reset flags, leaving
                // Character.
                Assert.Equal(DestructibleType.Character, kept.m_resetChainIfHit);
            });
            Stop();
        }

        [Fact]
        public void AnimalsSmellFoodFartherAndAFlashbangDazesWithoutHarm()
        {
            StartHost("Herder");
            MonsterAI boar = Spawn<MonsterAI>("Boar", new Vector3(200f, 0f, 0f), typeof(Character));
            boar.m_consumeItems.Add(ObjectDB.instance.GetItemPrefab("Raspberry").GetComponent<ItemDrop>());
            // The berry lies 50 m from the boar.
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Raspberry"), new Vector3(250f, 0f, 0f), Quaternion.identity);
            // A 20 m search does not reach 50 m.
            Assert.Null(boar.FindClosestConsumableItem(20f));
            // Tripled, 20 m becomes 60 m and reaches the berry.
            With(Plugin.AnimalFoodAttractionRange, 3f, () => Assert.NotNull(boar.FindClosestConsumableItem(20f)));
            // 10 m times 10 is 100 m.
            With(Plugin.AnimalFoodAttractionRange, 10f, () => Assert.NotNull(boar.FindClosestConsumableItem(10f)));

            // A flashbang's projectile does no harm and dazes what is near where it lands, bosses only by setting.
            Character boss = Spawn<Character>("Eikthyr", new Vector3(206f, 0f, 0f));
            boss.m_boss = true;
            // The boss is about 6 m from the landing point and the other creature 30 m away.
            Character far = Spawn<Character>("Neck", new Vector3(230f, 0f, 0f));
            Projectile Bomb()
            {
                // The flashbang item is registered from the game's bomb; its throw makes this projectile.
                GameObject thrown = ObjectDB.instance.GetItemPrefab("MP_Flashbang").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile;
                Projectile p = UnityEngine.Object.Instantiate(thrown, new Vector3(200f, 0f, 1f), Quaternion.identity).GetComponent<Projectile>();
                p.m_damage = new HitData.DamageTypes { m_blunt = 50f };
                p.m_aoe = 5f;
                return p;
            }
            // Off, the bomb is the game's own: it hurts.
            Bomb().OnHit(null, new Vector3(200f, 0f, 1f));
            // 50 blunt leaves the boar dead or under 10 health.
            Assert.True(boar.GetComponent<Character>().IsDead() || boar.GetComponent<Character>().GetHealth() < 10f);
            // A fresh, unhurt boar for the flashbang case.
            boar = Spawn<MonsterAI>("Boar", new Vector3(200f, 0f, 0f), typeof(Character));
            Assert.False(Flashbang.IsDazed(boar.GetComponent<Character>()));
            With(Flashbang.Enabled, true, () =>
            {
                Projectile bomb = Bomb();
                bomb.OnHit(null, new Vector3(200f, 0f, 1f));
                Assert.True(bomb.HasHit());
                Character body = boar.GetComponent<Character>();
                // With the flashbang on, the hit lands but the boar keeps full health and is
                // dazed; neither the boss nor the far creature is.
                Assert.Equal(body.GetMaxHealth(), body.GetHealth());
                Assert.True(Flashbang.IsDazed(body));
                Assert.False(Flashbang.IsDazed(boss));
                Assert.False(Flashbang.IsDazed(far));
                With(Flashbang.DazesBosses, true, () => Bomb().OnHit(null, new Vector3(200f, 0f, 1f)));
                // With bosses allowed, a second bomb dazes the boss.
                Assert.True(Flashbang.IsDazed(boss));
                Engine.RunSeconds(6f);
                // After 6 s the boar's daze has worn off.
                Assert.False(Flashbang.IsDazed(body));
            });
            Stop();
        }

        [Fact]
        public void SmokeScalesOrVanishesAndAFireNeedsLessOpenSpaceAboveIt()
        {
            StartHost("Stoker");
            Vector3 at = new Vector3(300f, 5f, 300f);
            GameObject roof = new GameObject("wood_roof");
            // A thin roof 0.4 m above the fire.
            roof.transform.position = at + Vector3.up * 0.4f;
            roof.layer = LayerMask.NameToLayer("piece");
            roof.AddComponent<BoxCollider>().size = new Vector3(2f, 0.1f, 2f);
            SmokeSpawner spawner = new GameObject("smoke_spawner").AddComponent<SmokeSpawner>();
            spawner.transform.position = at;
            Fireplace fire = new GameObject("fire_pit").AddComponent<Fireplace>();
            fire.transform.position = at;
            fire.m_smokeSpawner = spawner;
            fire.CheckUnderTerrain();
            // By default the roof blocks the fire.
            Assert.True(fire.IsBlocked());
            With(Plugin.FireNeedsOpenSpace, 0.5f, () =>
            {
                fire.CheckUnderTerrain();
                Assert.False(fire.IsBlocked());
                // At 0.5 the fire is clear and the spawner's test radius is scaled from 0.5 to
                // 0.25.
                Assert.Equal(0.25f, spawner.m_testRadius);
            });
            fire.CheckUnderTerrain();
            // The next check after the restore puts the radius back to 0.5.
            Assert.Equal(0.5f, spawner.m_testRadius);

            // No open space needed at all: the fire burns even with its smoke held in.
            With(Plugin.FireNeedsOpenSpace, 0f, () =>
            {
                // The full radius is set first, so the check runs with the smoke held in.
                spawner.m_testRadius = 0.5f;
                fire.CheckUnderTerrain();
                Assert.False(fire.IsBlocked());
            });
            UnityEngine.Object.DestroyImmediate(roof);

            // A stair just above the cover check blocks a fire, unless smoke passes open pieces.
            GameObject stair = new GameObject("wood_stair");
            stair.transform.position = at + Vector3.up * 0.6f;
            stair.layer = LayerMask.NameToLayer("piece");
            stair.AddComponent<BoxCollider>().size = new Vector3(2f, 0.1f, 2f);
            stair.AddComponent<Piece>();
            // The stair 0.6 m up with a Piece; a cover offset of 0.5 raises the check close under
            // it.
            fire.m_coverCheckOffset = 0.5f;
            With(Plugin.FireNeedsOpenSpace, 0.5f, () =>
            {
                fire.CheckUnderTerrain();
                Assert.True(fire.IsBlocked());
                // With open pieces letting smoke through, the stair no longer blocks.
                With(Plugin.SmokePassesOpenPieces, true, () => { fire.CheckUnderTerrain(); Assert.False(fire.IsBlocked()); });
            });
            UnityEngine.Object.DestroyImmediate(stair);

            // Smoke size: half-size puffs and balls; none at 0, and a spawner is never choked then.
            GameObject puff = new GameObject("smoke");
            // An inactive smoke template, so each copy wakes only when the test activates it.
            puff.SetActive(false);
            puff.AddComponent<Smoke>();
            spawner.m_smokePrefab = puff;
            SmokeRenderer renderer = new GameObject("smoke_balls").AddComponent<SmokeRenderer>();
            With(Plugin.SmokeSize, 0.5f, () =>
            {
                Smoke made = UnityEngine.Object.Instantiate(puff, at, Quaternion.identity).GetComponent<Smoke>();
                made.gameObject.SetActive(true);
                // Half size scales a new puff to 0.5.
                Assert.Equal(0.5f, made.transform.localScale.x);
                Engine.Run(1);
                // After a frame the renderer draws its balls at 0.5 too.
                Assert.Equal(0.5f, renderer.m_drawnBallSize);
            });
            // The spawn count before size 0, to show nothing is added.
            int before = spawner.m_spawned;
            With(Plugin.SmokeSize, 0f, () =>
            {
                Engine.RunSeconds(2f);
                // At size 0 nothing spawns over 2 s.
                Assert.Equal(before, spawner.m_spawned);
                GameObject blocker = new GameObject("stone_wall");
                blocker.transform.position = at;
                blocker.layer = LayerMask.NameToLayer("piece");
                blocker.AddComponent<BoxCollider>();
                // A wall on the spawner does not block it at size 0.
                Assert.False(spawner.IsBlocked());
                UnityEngine.Object.DestroyImmediate(blocker);
            });
            Engine.RunSeconds(2f);
            // Back at the default, spawning resumes within 2 s.
            Assert.True(spawner.m_spawned > before);
            // These objects have no ZNetView, so Stop would not remove them.
            foreach (GameObject go in new[] { spawner.gameObject, fire.gameObject, renderer.gameObject }) UnityEngine.Object.DestroyImmediate(go);
            Stop();
        }

        [Fact]
        public void DoubleTappingAMoveKeyDodgesThatWayOnlyWithTheSetting()
        {
            Player player = StartHost("Dodger");
            void TapTap(KeyCode key, float gap)
            {
                // A short press, a gap, then a second press held for two frames.
                Input.Press(key); Engine.RunSeconds(0.1f); Input.Release(key);
                Engine.RunSeconds(gap);
                Input.Press(key); Engine.Run(2); Input.Release(key); Engine.Run(2);
            }
            TapTap(KeyCode.W, 0.1f);
            // W twice with the setting off: no dodge.
            Assert.Equal(0, player.m_dodges);
            With(Plugin.DoubleTapDodge, true, () =>
            {
                TapTap(KeyCode.D, 0.1f);
                // D twice, 0.1 s apart, makes one dodge to the player's right.
                Assert.Equal(1, player.m_dodges);
                Assert.Equal(player.transform.right, player.GetQueuedDodgeDir());
                Assert.Contains(game.Logs, l => l.StartsWith("MidgardPlus: Double tap to dodge: Right, taps "));
                TapTap(KeyCode.S, 0.6f);
                // A 0.6 s gap is too long, so the count stays at 1.
                Assert.Equal(1, player.m_dodges);
            });
            Stop();
        }

        /// <summary>A client host program in a child process, with the groups driver playing its player.</summary>
        private sealed class Joiner : IDisposable
        {
            /// <summary>
            /// Filled from the process's stream-reader callbacks while the test thread reads it,
            /// hence a concurrent queue.
            /// </summary>
            public readonly System.Collections.Concurrent.ConcurrentQueue<string> Lines = new System.Collections.Concurrent.ConcurrentQueue<string>();
            private readonly System.Diagnostics.Process process;
            /// <summary>
            /// A new folder under the temp path for each joiner, deleted on dispose.
            /// </summary>
            private readonly string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "midgard-groups-" + Guid.NewGuid().ToString("N"));

            public Joiner(int port, string player, string config = null, bool talk = false)
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(root, "plugins"));
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(root, "config"));
                // An optional config for the child, written where its plugins read their settings.
                if (config != null) System.IO.File.WriteAllText(System.IO.Path.Combine(root, "config", "midgardplus.cfg"), config);
                string mods = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppContext.BaseDirectory, "..", "mods"));
                // The groups driver is copied from the mods folder next to the test output into
                // the child's plugins.
                System.IO.File.Copy(System.IO.Path.Combine(mods, "GroupsDriver.dll"), System.IO.Path.Combine(root, "plugins", "GroupsDriver.dll"));
                var start = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false };
                foreach (string a in new[] { System.IO.Path.Combine(AppContext.BaseDirectory, "host.dll"), "--role", "client", "--port", port.ToString(), "--player", player, "--root", root })
                    start.ArgumentList.Add(a);
                // The environment variable is set only when talk is asked for.
                if (talk) start.Environment["MP_DRIVER_TALK"] = "1";
                process = System.Diagnostics.Process.Start(start);
                // The handlers are attached before reading starts; a null line marks the end of a
                // stream and is skipped.
                process.OutputDataReceived += (o, e) => { if (e.Data != null) Lines.Enqueue(e.Data); };
                process.ErrorDataReceived += (o, e) => { if (e.Data != null) Lines.Enqueue(e.Data); };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            /// <summary>Runs this process's frames until the child printed a matching line.</summary>
            public string Await(Func<string, bool> match, double seconds = 20)
            {
                string found = null;
                // Polls the queue each frame until a line matches or the time runs out.
                Engine.RunUntil(() => (found = Lines.FirstOrDefault(match)) != null, seconds);
                // On a timeout the failure message carries every line the child printed.
                Assert.True(found != null, "the joining player never printed it:\n" + string.Join("\n", Lines));
                return found;
            }

            public void Dispose()
            {
                // The child is asked to quit through its input and killed if it has not exited
                // after 5 s.
                if (!process.HasExited) { process.StandardInput.WriteLine("quit"); if (!process.WaitForExit(5000)) process.Kill(); }
                // Errors deleting the folder are ignored.
                try { System.IO.Directory.Delete(root, true); } catch (Exception) { }
            }
        }

        private static void ChatLine(string text)
        {
            Chat.instance.Type(text);
            // InputText submits the typed line as pressing enter would; two frames let it be
            // handled.
            Chat.instance.InputText();
            Engine.Run(2);
        }

        [Fact]
        public void GuildAndPartyCommandsInChatFormGroupsThatShareWardsAndHoldFireAcrossPeers()
        {
            int port = Game.FreePort();
            GameStart.Start(GameStart.Role.Host, port, "Bob");
            Engine.Run(3);
            Player bob = Player.m_localPlayer;
            // The four settings are saved before all are turned on.
            bool[] was = { Guilds.Enabled.Entry.Value, Guilds.NoFriendlyFire.Entry.Value, Guilds.ShareWards.Entry.Value, Parties.Enabled.Entry.Value };
            Guilds.Enabled.Entry.Value = Guilds.NoFriendlyFire.Entry.Value = Guilds.ShareWards.Entry.Value = Parties.Enabled.Entry.Value = true;
            Engine.Run(1);
            try
            {
                using Joiner alice = new Joiner(port, "Alice");
                // The child prints its player id after "READY id=".
                long aliceId = long.Parse(alice.Await(l => l.StartsWith("READY id=")).Substring("READY id=".Length));
                // Waits until Parties maps the first peer's uid to that id, falling back to 0
                // while there is no peer.
                Engine.RunUntil(() => Parties.WhoSent(ZNet.instance.GetPeers().FirstOrDefault()?.m_uid ?? 0L) == aliceId, 10);

                // Chat lines starting /guild or /party are commands, any case, and never reach chat; "/guildhall" is chat.
                ChatLine("/GUILD create Wolves");
                Assert.Equal("", Chat.instance.m_input.text);
                Assert.Contains(MessageHud.instance.m_shown, m => m.text == "You founded the guild Wolves.");
                // The input box is cleared and the founder holds rank 2.
                Assert.Equal(("Wolves", 2), (Guilds.MyGuild, Guilds.MyRank));
                ChatLine("/guildhall is open");
                Assert.Contains(Chat.instance.m_chatBuffer, l => l == "Unknown command: guildhall");
                Assert.DoesNotContain(Chat.instance.m_chatBuffer, l => l.Contains("create Wolves"));

                // The invitation crosses to Alice, who accepts in her chat; the server's table and her copy agree.
                ChatLine("/guild invite alice");
                alice.Await(l => l == "MESSAGE You joined the guild Wolves.");
                Assert.True(Guilds.InGuild(aliceId, Guilds.MyGuildId));
                // A new member starts at rank 0.
                Assert.Equal(0, Guilds.ServerRank(aliceId, Guilds.MyGuildId));
                ChatLine("/guild promote Alice");
                // Promoting raises the rank to 1.
                Assert.Equal(1, Guilds.ServerRank(aliceId, Guilds.MyGuildId));
                ChatLine("/party invite Alice");
                alice.Await(l => l == "MESSAGE You joined the party of Bob.");
                Assert.True(Parties.Together(bob.GetPlayerID(), aliceId));

                // Bob's ward lets his guildmate in; a stranger stays out.
                PrivateArea ward = Make<PrivateArea>("guard_stone", new Vector3(0f, 0f, 90f), w => w.gameObject.AddComponent<Piece>());
                // A ward made by the host, built before it wakes.
                ward.GetComponent<Piece>().SetCreator(bob.GetPlayerID());
                Assert.True(ward.IsPermitted(aliceId));
                // The ward lets in the guildmate's id and turns away the next id.
                Assert.False(ward.IsPermitted(aliceId + 1));

                // Alice's body standing here: Bob's hit on her is dropped, a stranger's lands.
                Player aliceBody = Make<Player>("Player", new Vector3(0f, 0f, 95f), p => { });
                // A player body carrying the joining player's id.
                aliceBody.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_playerID, aliceId);
                HitData hit = new HitData { m_damage = new HitData.DamageTypes { m_slash = 5f } };
                hit.SetAttacker(bob);
                aliceBody.Damage(hit);
                // A 5-slash hit from the host leaves the guildmate whole.
                Assert.Equal(aliceBody.GetMaxHealth(), aliceBody.GetHealth());
                Guilds.NoFriendlyFire.Entry.Value = false;
                Engine.Run(1);
                aliceBody.Damage(hit);
                // With no-friendly-fire off, the same hit takes 5.
                Assert.Equal(aliceBody.GetMaxHealth() - 5f, aliceBody.GetHealth());

                // Leaving: the server forgets her membership; on shutdown everything is cleared.
                ChatLine("/guild kick Alice");
                alice.Await(l => l == "MESSAGE You are no longer in the guild Wolves.");
                Assert.False(Guilds.InGuild(aliceId, Guilds.MyGuildId));
            }
            finally
            {
                (Guilds.Enabled.Entry.Value, Guilds.NoFriendlyFire.Entry.Value, Guilds.ShareWards.Entry.Value, Parties.Enabled.Entry.Value) = (was[0], was[1], was[2], was[3]);
                Stop();
            }
            // After Stop no guild is held and the server's table is empty.
            Assert.Equal(0L, Guilds.MyGuildId);
            Assert.Empty(Guilds.Table.Groups);
        }

        [Fact]
        public void AVoiceFromTheJoiningPlayersMicrophoneIsHeardNearbyWithAMarkUnlessMuted()
        {
            int port = Game.FreePort();
            GameStart.Start(GameStart.Role.Host, port, "Bob");
            Engine.Run(3);
            bool wasOn = ProximityVoice.Enabled.Entry.Value;
            ProximityVoice.Enabled.Entry.Value = true;
            Engine.Run(1);
            try
            {
                using Joiner alice = new Joiner(port, "Alice", "[1 - Quality of Life]\nVoice use my microphone = true\nVoice activation = true\n", talk: true);
                alice.Await(l => l.StartsWith("READY id="));
                // The only peer's uid names the speaker.
                long speaker = ZNet.instance.GetPeers().Single().m_uid;
                // On failure the message carries the child's output.
                Assert.True(Engine.RunUntil(() => ProximityVoice.SourceOf(speaker) != null && ProximityVoice.SourceOf(speaker).isPlaying, 10), string.Join("\n", alice.Lines));
                AudioSource source = ProximityVoice.SourceOf(speaker);
                Assert.Equal("MP_Voice_Alice", source.gameObject.name);
                Assert.True(source.volume > 0.9f);
                float[] heard = new float[source.clip.samples];
                source.clip.GetData(heard, 0);
                // The loudest sample of the clip lies between 0.45 and 0.55.
                Assert.InRange(heard.Max(), 0.45f, 0.55f);
                Assert.NotNull(ProximityVoice.MarkOf(speaker));

                // Muted by Bob: nothing more is played; the mark goes once she is quiet to him.
                ProximityVoice.MutedPlayers.Value = "alice";
                Engine.Run(30);
                int plays = source.m_plays;
                Engine.Run(30);
                // The play count does not move over the next 30 frames.
                Assert.Equal(plays, source.m_plays);
                Assert.Null(ProximityVoice.MarkOf(speaker));
                ProximityVoice.MutedPlayers.Value = "";
                // Unmuting lets her be heard again within 10 s.
                Assert.True(Engine.RunUntil(() => source.m_plays > plays, 10));

                // Muted on the server: nobody hears anybody.
                ProximityVoice.ServerMuted.Entry.Value = true;
                Engine.Run(30);
                plays = source.m_plays;
                Engine.Run(30);
                // With the server mute on, the play count stays put.
                Assert.Equal(plays, source.m_plays);
            }
            finally
            {
                ProximityVoice.ServerMuted.Entry.Value = false;
                ProximityVoice.MutedPlayers.Value = "";
                ProximityVoice.Enabled.Entry.Value = wasOn;
                Stop();
            }
            // After Stop the voice object is gone.
            Assert.Null(GameObject.Find("MP_Voice_Alice"));
        }

        [Fact]
        public void PlacedPickablesGiveNothingAndTheHammerTakesApartShipsUnlessCargoWouldBeLost()
        {
            Player player = StartHost("Shipwright");
            // A decorative piece with a pickable that never regrows, and one with a regrowing pickable.
            Pickable Decoration(string name, float respawn, Vector3 at) => Make<Pickable>(name, at, p =>
            {
                // Piece, item and respawn are set before the object wakes.
                p.gameObject.AddComponent<Piece>();
                p.m_itemPrefab = ObjectDB.instance.GetItemPrefab("Raspberry");
                p.m_respawnTimeMinutes = respawn;
            });
            Pickable once = Decoration("piece_deco_raspberry", 0f, new Vector3(0f, 0f, 110f));
            Pickable bush = Decoration("piece_deco_bush", 60f, new Vector3(1f, 0f, 110f));
            With(Plugin.PlacedPickablesNotFarmable, true, () =>
            {
                once.GetComponent<Piece>().SetCreator(player.GetPlayerID());
                bush.GetComponent<Piece>().SetCreator(player.GetPlayerID());
                Engine.Run(1);
                // Once the creator is set, the one that never regrows is removed by the next frame
                // and the regrowing one is marked picked.
                Assert.True(once == null);
                Assert.True(bush.GetPicked());
                // NeverGives is false for a fresh one with no creator.
                Assert.True(MidgardPlus.Patches.WorldTweakPatches.NeverGives(Decoration("piece_deco_raspberry", 0f, new Vector3(2f, 0f, 110f)).GetComponent<Pickable>()) == false);
            });
            Pickable wild = Decoration("piece_deco_raspberry", 0f, new Vector3(3f, 0f, 110f));
            wild.GetComponent<Piece>().SetCreator(player.GetPlayerID());
            // With the setting off, a built one stays unpicked.
            Assert.False(wild.GetPicked());

            // A karve in front of the player, a hold with cargo aboard, a crate of 4 slots for it when it breaks.
            GameObject crate = new GameObject("CargoCrate");
            crate.SetActive(false);
            Container crateBox = crate.AddComponent<Container>();
            // A 2 × 2 crate holds 4 slots.
            crateBox.m_width = crateBox.m_height = 2;
            Piece Karve(int cargo)
            {
                Piece ship = Make<Piece>("Karve", player.transform.position + player.transform.forward * 2f, p =>
                {
                    // m_canBeRemoved is false, so only the setting makes the ship removable.
                    p.m_canBeRemoved = false;
                    p.m_name = "$ship_karve";
                    p.gameObject.layer = LayerMask.NameToLayer("piece");
                    p.gameObject.AddComponent<BoxCollider>();
                    p.gameObject.AddComponent<Ship>();
                    p.gameObject.AddComponent<WearNTear>().m_onDestroyed = () => { };
                });
                GameObject holdGo = new GameObject("hold");
                holdGo.SetActive(false);
                holdGo.transform.SetParent(ship.transform, false);
                Container hold = holdGo.AddComponent<Container>();
                // The hold treats the ship's view as its root.
                hold.m_rootObjectOverride = ship.GetComponent<ZNetView>();
                hold.m_destroyedLootPrefab = crate;
                holdGo.SetActive(true);
                // 5 swords fill 5 slots, which need 2 crates of 4.
                if (cargo > 0) hold.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("SwordBronze"), cargo);
                return ship;
            }
            Give(player, Item("Hoe"));
            player.EquipItem(player.GetInventory().GetAllItems().Last());
            // Counts as removed only when RemovePiece reports it and the ship is destroyed a frame
            // later.
            bool Remove(Piece ship) { Engine.Run(2); bool removed = player.RemovePiece(); Engine.Run(1); return removed && ship == null; }

            Piece first = Karve(0);
            Assert.False(Remove(first));
            // Without the setting the ship stays and is destroyed by hand.
            UnityEngine.Object.DestroyImmediate(first.gameObject);
            With(Plugin.HammerRemovesShipsAndCarts, true, () =>
            {
                Assert.True(Remove(Karve(0)));
                Piece loaded = Karve(5);
                // With cargo aboard the removal is refused with a message.
                Assert.False(Remove(loaded));
                Assert.Contains(MessageHud.instance.m_shown, m => m.text == "Empty it first: take the cargo out before you take it apart.");
                // Refused counts the one refusal.
                Assert.Equal(1, MidgardPlus.Patches.BuildPatches.Refused);
                // With cargo allowed, the loaded ship comes apart.
                With(Plugin.VehiclesComeApartWithCargo, true, () => Assert.True(Remove(loaded)));
                Assert.Contains(game.Logs, l => l == "MidgardPlus: Hammer removal of Karve: 5 filled slots, 2 cargo crates would be dropped, cargo aboard allowed True, cargo path safe True.");
            });
            Stop();
        }

        [Fact]
        public void TheWheelSizesTheCultivatorsStrokeAndTheSizeRidesWithTheTerrainOperation()
        {
            Player player = StartHost("Tiller");
            Give(player, Item("Cultivator"));
            Assert.True(player.EquipItem(player.GetInventory().GetAllItems().Last()));
            PieceTable table = player.GetBuildTool();
            player.SetSelectedPiece(table.m_pieces.FindIndex(p => p.name == "cultivate"));
            // Feeds a scroll value through the input and reads it back; the finally returns the
            // scroll to zero.
            float Wheel(float turn) { Input.mouseScrollDelta = new Vector2(0f, turn); try { return ZInput.GetMouseScrollWheel(); } finally { Input.mouseScrollDelta = Vector2.zero; } }
            bool Cultivated(Vector3 at) => Heightmap.FindHeightmap(at).IsCultivated(at);
            // The stroke lands at the place distance straight ahead of the player.
            Vector3 stroke = player.transform.position + player.transform.forward * player.m_placeDistance;

            // With the setting off the scroll passes through.
            Assert.Equal(1f, Wheel(1f));
            With(HoeSize.Scroll, true, () =>
            {
                // With it on but without Alt, the scroll still passes through.
                Assert.Equal(1f, Wheel(1f));
                Input.Press(KeyCode.LeftAlt);
                Engine.Run(1);
                // With Alt held, each turn is taken by the stroke size instead of the wheel.
                for (int i = 0; i < 4; i++) Assert.Equal(0f, Wheel(1f));
                Input.Release(KeyCode.LeftAlt);
                Engine.Run(1);
                // Four turns bring the size to 2.
                Assert.Equal(2f, HoeSize.Size);
                Assert.Contains(MessageHud.instance.m_shown, m => m.text == "Stroke size x2");

                // The stroke is twice as wide where the ground's owner does it; the tool's own settings stay.
                Assert.True(player.TryPlacePiece(player.GetSelectedPiece()));
                Engine.Run(2);
                // Ground 2.5 m beside the stroke's centre is cultivated, while the tool's own
                // radius still reads 2.
                Assert.True(Cultivated(stroke + new Vector3(2.5f, 0f, 0f)));
                Assert.Equal(2f, table.m_pieces.First(p => p.name == "cultivate").GetComponent<TerrainOp>().m_settings.m_paintRadius);

                // The marker of a terrain tool is drawn at the same size.
                TerrainOp.m_forceDisableTerrainOps = true;
                GameObject marker = new GameObject("cultivate");
                marker.AddComponent<TerrainOp>();
                TerrainOp.m_forceDisableTerrainOps = false;
                CircleProjector circle = new GameObject("circle").AddComponent<CircleProjector>();
                circle.transform.SetParent(marker.transform, false);
                circle.m_radius = 2f;
                circle.Update();
                circle.Update();
                // A marker of radius 2 is drawn at 4.
                Assert.Equal(4f, circle.m_radius);
                UnityEngine.Object.DestroyImmediate(marker);
            });
            // Square strokes: the corner of a twice-as-wide stroke is painted only when the tools work in squares.
            Color Corner(Vector3 at)
            {
                Heightmap map = Heightmap.FindHeightmap(at);
                // Reads the paint mask three vertices along each axis from the stroke's centre.
                map.WorldToVertexMask(at, out int cx, out int cy);
                return map.GetPaintMask(cx + 3, cy + 3);
            }
            With(HoeSize.RadiusMultiplier, 2f, () =>
            {
                // Moves to untouched ground, so earlier strokes do not show in the mask.
                player.transform.position = new Vector3(-20f, 0f, 0f);
                Assert.True(player.TryPlacePiece(player.GetSelectedPiece()));
                Engine.Run(2);
                Vector3 round = player.transform.position + player.transform.forward * player.m_placeDistance;
                // A round stroke leaves that corner's green at 0.
                Assert.Equal(0f, Corner(round).g);
                With(Plugin.SquareGroundTools, true, () =>
                {
                    Assert.True(player.GetSelectedPiece().GetComponent<TerrainOp>().m_settings.m_square);
                    player.transform.position = new Vector3(-20f, 0f, 20f);
                    Assert.True(player.TryPlacePiece(player.GetSelectedPiece()));
                    Engine.Run(2);
                    Vector3 square = player.transform.position + player.transform.forward * player.m_placeDistance;
                    // A square stroke paints the corner above 0.4.
                    Assert.True(Corner(square).g > 0.4f);
                });
                // Turning square strokes off clears m_square on the tool again.
                Assert.False(player.GetSelectedPiece().GetComponent<TerrainOp>().m_settings.m_square);
            });
            Assert.DoesNotContain(game.Logs, l => l.Contains("found no distance in TerrainComp.PaintCleared"));

            // Scrolling off: the tool's own size again.
            Engine.Run(2);
            // Two frames after the scroll setting is off, the size returns to 1.
            Assert.Equal(1f, HoeSize.Size);
            player.transform.position = new Vector3(20f, 0f, 0f);
            Assert.True(player.TryPlacePiece(player.GetSelectedPiece()));
            Engine.Run(2);
            Vector3 plain = player.transform.position + player.transform.forward * player.m_placeDistance;
            Assert.True(Cultivated(plain + new Vector3(1f, 0f, 0f)));
            // At the tool's own size the ground 1 m off is cultivated and 2.5 m off is not.
            Assert.False(Cultivated(plain + new Vector3(2.5f, 0f, 0f)));
            Stop();
        }

        /// <summary>A chest the player built, holding a stack of the item.</summary>
        private static Container BuiltChest(Player player, Vector3 at, string item, int amount)
        {
            Container chest = Make<Container>("piece_chest_wood", at, c =>
            {
                // A Piece and a collider are added before the chest wakes.
                c.gameObject.AddComponent<Piece>();
                c.gameObject.AddComponent<BoxCollider>();
                c.m_name = "$piece_chestwood";
            });
            chest.GetComponent<Piece>().SetCreator(player.GetPlayerID());
            if (amount > 0) chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), amount);
            return chest;
        }

        [Fact]
        public void CraftingAndBuildingDrawOnNearbyChestsAndAPulledCartAndTheRowsCountThem()
        {
            Player player = StartHost("Joiner");
            int Stones(Inventory bag) => bag.CountItems("$item_stone");
            // The chest holds 10 stones 3 m from the player.
            Container chest = BuiltChest(player, new Vector3(3f, 0f, 0f), "Stone", 10);
            Give(player, Item("Hoe"));
            player.EquipItem(player.GetInventory().GetAllItems().Last());
            player.SetSelectedPiece(player.GetBuildTool().m_pieces.FindIndex(p => p.name == "raise"));

            // Raising ground needs 2 stones and the bag has none.
            Assert.False(player.TryPlacePiece(player.GetSelectedPiece()));
            With(Plugin.CraftFromNearbyChests, true, () =>
            {
                Assert.True(player.TryPlacePiece(player.GetSelectedPiece()));
                // With chests on, the 2 stones come from the chest: 0 in the bag and 8 left.
                Assert.Equal((0, 8), (Stones(player.GetInventory()), Stones(chest.GetInventory())));
                Assert.Contains(game.Logs, l => l == "MidgardPlus: Took 2 $item_stone from chests nearby.");
                // A 2 m search does not reach the chest 3 m away.
                With(Plugin.ChestSearchRange, 2f, () => Assert.False(player.TryPlacePiece(player.GetSelectedPiece())));

                // Crafting at the workbench: the row shows what the chests add, in gold; the craft takes it from them.
                player.UnequipItem(player.GetRightItem());
                Recipe recipe = AtWorkbench(player, "Wood", "Stone");
                Engine.Run(1);
                TMPro.TMP_Text row = InventoryGui.instance.m_recipeRequirementList[0].Find("res_amount").GetComponent<TMPro.TMP_Text>();
                // 8 available from chests against 2 needed.
                Assert.Equal("8/2", row.text);
                Assert.Equal("$item_stone: 0 in your bag, 8 in chests nearby.", InventoryGui.instance.m_recipeRequirementList[0].GetComponent<UITooltip>().m_text);
                InventoryGui.instance.OnCraftPressed();
                Engine.RunSeconds(3f);
                // The craft takes 2 more from the chest, leaving 6.
                Assert.Equal((0, 6), (Stones(player.GetInventory()), Stones(chest.GetInventory())));
                Assert.Equal(1, player.GetInventory().CountItems("$item_wood"));
            });
            InventoryGui.instance.Hide();
            Engine.Run(1);
            TMPro.TMP_Text plainRow = InventoryGui.instance.m_recipeRequirementList[0].Find("res_amount").GetComponent<TMPro.TMP_Text>();

            // A cart being pulled counts with "Crafting carts", chests off.
            Vagon cart = Spawn<Vagon>("Cart", new Vector3(-2f, 0f, 0f));
            GameObject cartGo = cart.gameObject;
            // A cart holding 4 stones, taken up by Interact.
            Container load = cartGo.AddComponent<Container>();
            load.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 4);
            cart.Interact(player, false, false);
            player.EquipItem(player.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_hoe"));
            // With chests and carts off the stroke is refused.
            Assert.False(player.TryPlacePiece(player.GetSelectedPiece()));
            With(CraftingCarts.Enabled, true, () =>
            {
                Assert.True(player.TryPlacePiece(player.GetSelectedPiece()));
                // With carts on the cart pays the 2 and the chest stays at 6.
                Assert.Equal(2, Stones(load.GetInventory()));
                Assert.Equal(6, Stones(chest.GetInventory()));
            });
            UnityEngine.Object.DestroyImmediate(cartGo);
            Stop();
        }

        [Fact]
        public void OneHammerRepairMendsDamagedBuiltPiecesAroundOrJoinedNearestFirstWhileStaminaLasts()
        {
            Player player = StartHost("Mender");
            WearNTear Wall(Vector3 at, float damage, bool built = true)
            {
                WearNTear wear = Make<WearNTear>("wood_wall", at, w =>
                {
                    // A Piece, layer and collider set before the wall wakes.
                    w.gameObject.AddComponent<Piece>().m_name = "$piece_woodwall";
                    w.gameObject.layer = LayerMask.NameToLayer("piece");
                    w.gameObject.AddComponent<BoxCollider>();
                });
                if (built) wear.GetComponent<Piece>().SetCreator(player.GetPlayerID());
                wear.ApplyDamage(damage);
                return wear;
            }
            ItemDrop.ItemData hammer = Give(player, Item("Hoe"));
            // The hoe is given an empty Attack and passed to Repair as the tool.
            hammer.m_shared.m_attack = new Attack();
            player.EquipItem(hammer);
            Vector3 front = player.transform.position + player.transform.forward * 2f;
            WearNTear aimed = Wall(front, 50f);
            // Damaged walls 5, 3 and 8 m away.
            WearNTear[] near = { Wall(new Vector3(5f, 0f, 0f), 10f), Wall(new Vector3(-3f, 0f, 0f), 10f), Wall(new Vector3(0f, 0f, -8f), 10f) };
            // One 30 m away, one undamaged and one the player did not build.
            WearNTear far = Wall(new Vector3(30f, 0f, 0f), 10f), whole = Wall(new Vector3(4f, 0f, 4f), 0f), wild = Wall(new Vector3(6f, 0f, 0f), 10f, built: false);
            Engine.Run(2);
            // Two frames let the aimed wall become the hovered piece.
            Assert.Same(aimed.GetComponent<Piece>(), player.GetHoveringPiece());

            player.Repair(hammer);
            // Without the radius only the aimed wall is mended; a near wall stays at 90%.
            Assert.Equal(1f, aimed.GetHealthPercentage());
            Assert.Equal(0.9f, near[0].GetHealthPercentage(), 3);
            foreach (WearNTear wear in near) wear.ApplyDamage(0f);
            aimed.ApplyDamage(50f);
            With(Plugin.AreaRepairRadius, 10f, () =>
            {
                player.AddStamina(100f);
                // Stamina is filled and then spent down to 35.
                player.UseStamina(100f - 35f);
                player.Repair(hammer);
                // The aimed piece for 10 stamina, then the nearest two for 10 each, then out of stamina.
                Assert.Equal(new[] { 1f, 1f, 1f, 0.9f }, new[] { aimed, near[0], near[1], near[2] }.Select(w => (float)Math.Round(w.GetHealthPercentage(), 3)));
                Assert.Contains(MessageHud.instance.m_shown, m => m.text == "Repaired 2 pieces nearby.");
                player.AddStamina(100f);
                aimed.ApplyDamage(10f);
                player.Repair(hammer);
                // Refilled, the next repair reaches the wall at 8 m.
                Assert.Equal(1f, near[2].GetHealthPercentage());
                Assert.Equal(0.9f, far.GetHealthPercentage(), 3);
                Assert.Equal(0.9f, wild.GetHealthPercentage(), 3);
                // The wall at 30 m lies outside 10 m, the unbuilt one is skipped and the whole one
                // needs nothing.
                Assert.Equal(1f, whole.GetHealthPercentage());
            });

            // Joined pieces: a row of walls touching each other, mended from the aimed one outwards.
            WearNTear[] row = Enumerable.Range(1, 3).Select(i => Wall(front + new Vector3(0f, i * 1f, 0f), 20f)).ToArray();
            aimed.ApplyDamage(5f);
            With(MidgardPlus.Patches.AreaRepairPatches.RepairJoined, true, () => { player.AddStamina(100f); player.Repair(hammer); });
            // All three in the joined row are mended by one repair.
            Assert.All(row, w => Assert.Equal(1f, w.GetHealthPercentage()));
            Stop();
        }

        [Fact]
        public void TheRecipeSearchBoxFiltersTheListKeepsTheKeysAndClearsOnClose()
        {
            Player player = StartHost("Seeker");
            Recipe stone = AtWorkbench(player, "Stone", "Wood");
            Recipe wood = ScriptableObject.CreateInstance<Recipe>();
            wood.m_item = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>();
            // A second recipe at the same bench, so the filter has something to drop.
            wood.m_craftingStation = stone.m_craftingStation;
            ObjectDB.instance.m_recipes.Add(wood);
            With(CraftSearch.Enabled, true, () =>
            {
                InventoryGui.instance.UpdateRecipeList();
                // Both recipes are listed before any search.
                Assert.Equal(2, InventoryGui.instance.m_availableRecipes.Count(r => r == stone || r == wood));
                UnityEngine.UI.InputField box = InventoryGui.instance.transform.Find(CraftSearch.FieldName).GetComponent<UnityEngine.UI.InputField>();
                box.isFocused = true;
                // Upper-case "STON" keeps the stone recipe: case is ignored.
                box.text = "STON";
                Assert.Contains(stone, InventoryGui.instance.m_availableRecipes);
                Assert.DoesNotContain(wood, InventoryGui.instance.m_availableRecipes);
                Assert.True(Chat.instance.HasFocus());
                // While the box has focus, chat reports focus and Ui counts as busy.
                Assert.True(Ui.Busy());

                InventoryGui.instance.Hide();
                // Closing the window clears the box and gives up the focus.
                Assert.Equal("", box.text);
                Assert.False(Chat.instance.HasFocus());
                stone.m_craftingStation.Interact(player, false, false);
                // Reopening the bench lists every recipe again.
                Assert.Contains(wood, InventoryGui.instance.m_availableRecipes);
            });
            Stop();
        }

        [Fact]
        public void AWaterproofedPieceIsMarkedByItsOwnerShowsItAndTheRainSparesIt()
        {
            Player player = StartHost("Tarrer");
            WearNTear Wall(Vector3 at)
            {
                WearNTear wear = Make<WearNTear>("wood_wall", at, w =>
                {
                    w.gameObject.AddComponent<Piece>().m_name = "$piece_woodwall";
                    w.gameObject.layer = LayerMask.NameToLayer("piece");
                    w.gameObject.AddComponent<BoxCollider>();
                });
                wear.GetComponent<Piece>().SetCreator(player.GetPlayerID());
                return wear;
            }
            Give(player, Item("Hoe"));
            player.EquipItem(player.GetInventory().GetAllItems().Last());
            WearNTear tarred = Wall(player.transform.position + player.transform.forward * 2f), plain = Wall(new Vector3(8f, 0f, 0f));
            string was = EnvMan.instance.m_debugEnv;
            With(Plugin.WaterproofEnabled, true, () => With(Plugin.BuildingsDecayInRain, true, () =>
            {
                // The RPC marks the wall in front of the player.
                tarred.GetComponent<ZNetView>().InvokeRPC("MP_Waterproof");
                Assert.True(Waterproofing.IsWaterproof(tarred.GetComponent<ZNetView>()));
                Assert.False(Waterproofing.IsWaterproof(plain.GetComponent<ZNetView>()));
                Engine.Run(2);
                // Hovering the marked wall shows it.
                Assert.EndsWith("Waterproof", Hud.instance.m_hoverName.text);

                EnvMan.instance.m_debugEnv = "Rain";
                try { Engine.RunSeconds(130f); }
                finally { EnvMan.instance.m_debugEnv = was; }
                // 130 s of rain takes the plain wall to 90%, while the marked one stays whole.
                Assert.Equal(0.9f, plain.GetHealthPercentage(), 3);
                Assert.Equal(1f, tarred.GetHealthPercentage());
            }));
            Stop();
        }

        [Fact]
        public void WithFactionsOnTheFactionRulesDecideWhoFightsWhom()
        {
            StartHost("Watcher");
            Character Fighter(string prefab, string group, Vector3 at, Character.Faction side = Character.Faction.ForestMonsters)
            {
                Character c = Spawn<Character>(prefab, at);
                c.m_group = group;
                c.m_faction = side;
                return c;
            }
            Character guard = Fighter("Hearthguard", FactionBook.Groups[1], new Vector3(0f, 0f, 140f));
            Character wolf = Fighter("Ulfhednar", FactionBook.Groups[3], new Vector3(2f, 0f, 140f));
            Character brother = Fighter("Ulfhednar", FactionBook.Groups[3], new Vector3(4f, 0f, 140f));
            Character villager = Fighter("MP_Villager", "MidgardPlusHearthguard", new Vector3(6f, 0f, 140f), Character.Faction.Dverger);
            // With factions off the guard and wolf are not enemies, while the wolf is an enemy of
            // the villager.
            Assert.False(BaseAI.IsEnemy(guard, wolf));
            Assert.True(BaseAI.IsEnemy(wolf, villager));
            With(Factions.Enabled, true, () =>
            {
                // With factions on the guard and wolf fight, the two wolves do not, and wolf and
                // villager leave each other alone both ways.
                Assert.True(BaseAI.IsEnemy(guard, wolf));
                Assert.False(BaseAI.IsEnemy(wolf, brother));
                Assert.False(BaseAI.IsEnemy(wolf, villager));
                Assert.False(BaseAI.IsEnemy(villager, wolf));
            });
            Stop();
        }

        [Fact]
        public void AStrikeTurnsTheHearthguardOnThePlayerUntilForgiven()
        {
            Player player = StartHost("Striker");
            Character guard = Spawn<Character>("Hearthguard", new Vector3(0f, 0f, 150f));
            guard.m_group = FactionBook.Groups[1];
            HitData Hit(float slash)
            {
                HitData hit = new HitData { m_damage = new HitData.DamageTypes { m_slash = slash } };
                hit.SetAttacker(player);
                return hit;
            }
            With(Factions.Enabled, true, () =>
            {
                Assert.False(BaseAI.IsEnemy(guard, player));
                // A hit that does no damage is not held against the player; a real one is.
                guard.Damage(Hit(0f));
                Assert.False(BaseAI.IsEnemy(guard, player));
                guard.Damage(Hit(5f));
                Assert.True(BaseAI.IsEnemy(guard, player));
                // The grudge runs both ways.
                Assert.True(BaseAI.IsEnemy(player, guard));
                // Forgiven once the forgive minutes have passed (none here).
                With(Factions.ForgiveMinutes, 0f, () => Assert.False(BaseAI.IsEnemy(guard, player)));
            });
            Stop();
        }

        [Fact]
        public void AGarrisonFighterRejoinsItsSideWhenItComesBackFromTheServer()
        {
            // Joins a server world rather than hosting one.
            game.JoinServer("Warden");
            List<ZDOID> foes = new List<ZDOID>();
            Factions.Garrison(new Vector3(40f, 0f, 40f), 3, 1, 0, false, foes, null);
            // Exactly one fighter's id comes back.
            ZDOID fighter = Assert.Single(foes);
            Engine.Run(3);
            Stop();
            // Back in the world, the fighter is made again from what the server kept, and fights for its side.
            game.JoinServer("Warden");
            Character back = null;
            // Found again by its ZDOID within 20 s of rejoining.
            Assert.True(Engine.RunUntil(() => (back = UnityEngine.Object.FindObjectsOfType<Character>().FirstOrDefault(c => c.GetZDOID() == fighter)) != null, 20));
            // The fighter rejoins its side's group.
            Assert.Equal(FactionBook.Groups[3], back.m_group);
            // Taken out of the server's world again, so no later test meets it.
            back.GetComponent<ZNetView>().ClaimOwnership();
            back.GetComponent<ZNetView>().Destroy();
            Engine.Run(3);
            Stop();
        }

        [Fact]
        public void DayLengthAndSaveIntervalFollowTheSettingsAndZeroOrThirtyGiveTheGamesOwn()
        {
            // At the game's start the saplings are mapped for companion farming: the carrot's sapling and seed.
            var saplings = (System.Collections.IDictionary)typeof(CompanionFarm).GetField("Saplings", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            saplings.Clear();
            StartHost("Clock");
            Assert.True(saplings.Contains("Pickable_Carrot"));
            long own = EnvMan.instance.m_dayLengthSec;
            With(Plugin.DayLengthSeconds, 3600, () =>
            {
                Assert.Equal(3600, EnvMan.instance.m_dayLengthSec);
                Assert.Contains(game.Logs, l => l == "MidgardPlus: Day length set to 3600s.");
            });
            // The restore returns the game's own day length.
            Assert.Equal(own, EnvMan.instance.m_dayLengthSec);

            // 45 minutes is 2700 s; 30 minutes gives 1800 s.
            With(Plugin.WorldSaveIntervalMinutes, 45, () => Assert.Equal(2700f, global::Game.m_saveInterval));
            With(Plugin.WorldSaveIntervalMinutes, 30, () => Assert.Equal(1800f, global::Game.m_saveInterval));
            // Every minute: the host saves its world once in its next 61 seconds.
            int saves = ZNet.instance.m_saveCount;
            With(Plugin.WorldSaveIntervalMinutes, 1, () => Engine.RunSeconds(61f));
            // One save within those 61 s.
            Assert.Equal(saves + 1, ZNet.instance.m_saveCount);
            // The saved world file is deleted.
            System.IO.File.Delete(Game.SavedWorld(ZNet.m_worldName));
            Stop();
        }

        [Fact]
        public void DurabilityMultiplierScalesTheWorldRateAndArmourLossesOnly()
        {
            Player player = StartHost("Wearer");
            ItemDrop.ItemData sword = Give(player, Item("SwordBronze"));
            sword.m_shared.m_useDurability = true;
            sword.m_durability = 100f;
            // Durability in use and the sword counted as worn, so armour wear reaches it.
            sword.m_equipped = true;
            With(Plugin.ItemDurabilityLossMultiplier, 0.5f, () =>
            {
                // 0.5 is applied to the world rate.
                Assert.Equal(0.5f, global::Game.m_durabilityRate);
                player.DamageArmorDurability(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 4f } });
                // 4 blunt takes 2: half of what the game takes.
                Assert.Equal(98f, sword.m_durability);
                // Recomputing the world rates keeps 0.5.
                global::Game.instance.UpdateWorldRates();
                Assert.Equal(0.5f, global::Game.m_durabilityRate);
            });
            Assert.Equal(1f, global::Game.m_durabilityRate);
            player.DamageArmorDurability(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 4f } });
            // Restored, the same hit takes the full 4: 98 to 94.
            Assert.Equal(94f, sword.m_durability);
            Stop();
        }
    }
}
