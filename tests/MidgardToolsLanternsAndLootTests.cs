/*
 * Covers the plugin's tools, map, chest, furnace, creature, lantern, weather, ground and
 * ore-finding features, each with the host loaded. Each test sets its feature's setting, either
 * through Set or through an Entry or Value property. It then lets the engine run frames or seconds
 * and reads the result from the game's own objects, components, logs or messages. Every test puts
 * its settings back in a finally block before Leave, so the next test starts with the features
 * off. The Labels helper reads the hud's visible texts and is shared with the label tests in the
 * other part of this class.
 */
using System.Collections.Generic;
using System.Linq;
using MidgardPlus;
using MidgardPlus.Content;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>002 MidgardPlus: hammer copy, map pin names, chest snap points, run from the plugin's start.</summary>
    public partial class MidgardMiscTests
    {
        /// <summary>
        /// The copy key selects the aimed piece and its turn when it is within placing reach. It
        /// reports nothing to copy when nothing is aimed or the piece is too far, rejects a piece
        /// of another tool's table, and does nothing while off.
        /// </summary>
        [Fact]
        public void HammerCopyKeyPicksTheAimedPieceAndItsTurnWithinPlacingReach()
        {
            Host();
            Player me = Player.m_localPlayer;
            me.m_waterLevel = -100f;
            Set(HammerCopy.Enabled, true);
            HammerCopy.Key.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.K);
            try
            {
                Equip(me, "Hammer");
                PieceTable table = me.GetBuildTool();
                // The sign is selected first, so a change to the chest shows the copy worked.
                me.SetSelectedPiece(table.m_pieces.FindIndex(p => p.name == "sign"));
                Vector3 ahead = me.transform.position + me.transform.forward * 3f + Vector3.up * 2f;

                // Nothing stands ahead yet, so the key reports that there is nothing to copy.
                Input.Tap(KeyCode.K); Engine.Run(2);
                var info = HarmonyLib.Harmony.GetPatchInfo(typeof(Player).GetMethod("Update"));
                Assert.Equal("Nothing to copy there.", LastMessage());

                // The chest is turned 90° about y, at the point 3 m ahead and 2 m up where the key
                // aims.
                GameObject chest = Object.Instantiate(Prefab("piece_chest_wood"), ahead, Quaternion.Euler(0f, 90f, 0f));
                Made.Add(chest);
                // One frame lets the new chest's collider take part before the key is tapped.
                Engine.Run(1);
                Input.Tap(KeyCode.K); Engine.Run(2);
                Assert.Equal("piece_chest_wood", me.GetSelectedPiece().name);
                // The 90° turn comes back as 4 in the private place rotation, 22.5° a step.
                Assert.Equal(4, (int)typeof(Player).GetField("m_placeRotation", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(me));
                Assert.StartsWith("Copied ", LastMessage());

                // Beyond the placing reach from the eye, nothing is copied.
                chest.transform.position = me.transform.position + me.transform.forward * 8f + Vector3.up * 2f;
                Input.Tap(KeyCode.K); Engine.Run(2);
                Assert.Equal("Nothing to copy there.", LastMessage());
                Object.DestroyImmediate(chest);

                // A piece of another tool's table.
                GameObject odd = new GameObject("raise");
                Made.Add(odd);
                odd.transform.position = ahead;
                odd.AddComponent<Piece>().m_name = "$piece_raise";
                odd.AddComponent<BoxCollider>();
                Engine.Run(1);
                Input.Tap(KeyCode.K); Engine.Run(2);
                Assert.EndsWith("is not built with this tool.", LastMessage());

                // Off, the key does nothing.
                Set(HammerCopy.Enabled, false);
                // The count of shown messages is taken first. An unchanged count after the tap
                // means the disabled key shows no message at all.
                int shown = MessageHud.instance.m_shown.Count;
                Input.Tap(KeyCode.K); Engine.Run(2);
                Assert.Equal(shown, MessageHud.instance.m_shown.Count);
            }
            finally { Set(HammerCopy.Enabled, false); HammerCopy.Key.Value = NoKey; Leave(); }
        }
    
        /// <summary>
        /// On the large map, a pin-name switch appears while its setting is on. Each click hides or
        /// shows the pin names and stores the choice in PlayerPrefs, and that stored choice is used
        /// again when the setting comes back on.
        /// </summary>
        [Fact]
        public void PinNameSwitchOnTheLargeMapHidesAndShowsThePinNamesAndIsRemembered()
        {
            Host();
            Minimap map = Minimap.instance;
            try
            {
                // The map is put in large mode first, since the switch belongs to the large map.
                map.m_mode = Minimap.MapMode.Large;
                Engine.Run(2);
                // With the setting off, no button of that name exists, inactive ones included.
                Assert.Null(map.transform.GetComponentsInChildren<UnityEngine.UI.Button>(true).FirstOrDefault(b => b.name == "MidgardPlusPinNames"));

                MapPinNames.Enabled.Value = true;
                Engine.Run(2);
                UnityEngine.UI.Button button = map.transform.GetComponentsInChildren<UnityEngine.UI.Button>(true).Single(b => b.name == "MidgardPlusPinNames");
                // The button sits at x 280 in its anchored position.
                Assert.Equal(280f, ((RectTransform)button.transform).anchoredPosition.x, 3);
                Assert.Equal("Show or hide the pin names", button.GetComponent<UITooltip>().m_text);
                // The names start visible.
                Assert.True(map.m_pinNameRootLarge.gameObject.activeSelf);

                // One click hides the names and stores 1 under the prefs key.
                button.onClick.Invoke();
                Engine.Run(1);
                Assert.False(map.m_pinNameRootLarge.gameObject.activeSelf);
                Assert.Equal(1, PlayerPrefs.GetInt("MidgardPlus_MapPinNamesHidden", 0));

                // Switched off, the names come back and the switch goes; on again, the remembered choice holds.
                MapPinNames.Enabled.Value = false;
                Engine.Run(1);
                Assert.True(map.m_pinNameRootLarge.gameObject.activeSelf);
                Assert.False(button.gameObject.activeSelf);
                // On again, the stored 1 is read back, so the names start hidden.
                MapPinNames.Enabled.Value = true;
                Engine.Run(1);
                Assert.False(map.m_pinNameRootLarge.gameObject.activeSelf);

                // A second click shows the names and stores 0.
                button.onClick.Invoke();
                Engine.Run(1);
                Assert.True(map.m_pinNameRootLarge.gameObject.activeSelf);
                Assert.Equal(0, PlayerPrefs.GetInt("MidgardPlus_MapPinNamesHidden", 1));
            }
            finally { MapPinNames.Enabled.Value = false; PlayerPrefs.SetInt("MidgardPlus_MapPinNamesHidden", 0); Leave(); }
        }
    
        /// <summary>
        /// While the setting is on, each chest without its own snap points gets eight corner snap
        /// points as direct children. A chest with its own is skipped, and every added point is
        /// taken off when the setting goes off.
        /// </summary>
        [Fact]
        public void ChestsGetEightCornerSnapPointsWhileTheSettingIsOnUnlessTheyHaveTheirOwn()
        {
            Host();
            GameObject wood = Prefab("piece_chest_wood");
            // A child tagged snappoint is put on the reinforced chest, so it counts as a chest
            // that already has snap points.
            GameObject own = new GameObject("snap_own") { tag = "snappoint" };
            try
            {
                GameObject reinforced = Prefab("MP_ChestReinforced");
                own.transform.SetParent(reinforced.transform, false);
                Set(Plugin.ChestSnapPointsEnabled, true);
                Engine.Run(2);
                // Only direct children with the snappoint tag are counted.
                Transform[] corners = Enumerable.Range(0, wood.transform.childCount).Select(i => wood.transform.GetChild(i)).Where(c => c.CompareTag("snappoint")).ToArray();
                Assert.Equal(8, corners.Length);
                // The corners sit at ±0.5 along each local axis; two opposite corners are checked
                // by name and position.
                Assert.Contains(corners, c => c.name == "Corner_TopRightFront" && c.localPosition == new Vector3(0.5f, 0.5f, 0.5f));
                Assert.Contains(corners, c => c.name == "Corner_BottomLeftBack" && c.localPosition == new Vector3(-0.5f, -0.5f, -0.5f));
                Assert.Contains(game.Logs, l => l.Contains("Gave chests snap points: piece_chest_wood (8)."));
                Assert.Contains(game.Logs, l => l.Contains("they already had some or their size could not be read: MP_ChestReinforced."));
                // Chests the game does not have are listed in the log instead of failing.
                Assert.Contains(game.Logs, l => l.Contains("Not in this game, so no snap points for them: piece_chest, piece_chest_private"));

                Set(Plugin.ChestSnapPointsEnabled, false);
                Engine.Run(2);
                // Setting it off leaves no snappoint children on the wood chest, and the log gives
                // the 8 taken off.
                Assert.Equal(0, Enumerable.Range(0, wood.transform.childCount).Count(i => wood.transform.GetChild(i).CompareTag("snappoint")));
                Assert.Contains(game.Logs, l => l.Contains("Chest snap points are off") && l.Contains("(8 taken off again)"));
                // The reinforced chest's own snap point is left where it was.
                Assert.Same(reinforced.transform, own.transform.parent);
            }
            finally { Set(Plugin.ChestSnapPointsEnabled, false); Object.DestroyImmediate(own); Leave(); }
        }
    
        /// <summary>
        /// The setting teaches the blast furnace the smelter's ores at the blast furnace's own
        /// speed. Turning it off puts the prefab back to its own conversion.
        /// </summary>
        [Fact]
        public void OneFurnaceTeachesTheBlastFurnaceTheSmeltersOreAtItsOwnSpeedAndForgetsItWhenOff()
        {
            Host();
            // The prefab's Smelter is kept, so the count of conversions can be read on the prefab
            // itself as well as on a placed furnace.
            Smelter prefab = Prefab("blastfurnace").GetComponent<Smelter>();
            try
            {
                GameObject furnaceGo = Object.Instantiate(Prefab("blastfurnace"), new Vector3(10, 0, 0), Quaternion.identity);
                GameObject smelterGo = Object.Instantiate(Prefab("smelter"), new Vector3(20, 0, 0), Quaternion.identity);
                Made.Add(furnaceGo); Made.Add(smelterGo);
                Smelter furnace = furnaceGo.GetComponent<Smelter>(), smelter = smelterGo.GetComponent<Smelter>();
                Engine.Run(1);
                // Before the setting, the furnace takes neither copper nor tin.
                Assert.False(furnace.IsItemAllowed("CopperOre"));
                Assert.False(furnace.QueueOre("TinOre"));

                Set(OneFurnace.Enabled, true);
                Engine.Run(2);
                // The prefab now has 3 conversions: its own 1 plus the 2 ores the log reports.
                Assert.Equal(3, prefab.m_conversion.Count);
                Assert.True(furnace.IsItemAllowed("CopperOre"));
                Assert.True(furnace.IsItemAllowed("BlackMetalScrap"));
                // Tin ore is turned into the same Tin bar the smelter makes.
                Assert.Equal("Tin", furnace.m_conversion.Single(c => c.m_from.name == "TinOre").m_to.name);
                Assert.Contains(game.Logs, l => l.Contains("The blast furnace now takes 2 more kind(s) of ore"));

                // Twice the speed: in the time the smelter makes one bar, the furnace makes two.
                Set(OneFurnace.BlastFurnaceSpeed, 2f);
                // Both stations get two CopperOre each.
                for (int i = 0; i < 2; i++) { Assert.True(furnace.QueueOre("CopperOre")); Assert.True(smelter.QueueOre("CopperOre")); }
                // Moving the net time on by 30 s and updating each station once lets the smelter
                // finish one bar while the furnace, at twice the speed, finishes both. That gives
                // 2 + 1 = 3 Copper drops with a valid ZNetView.
                ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 30.0);
                furnace.UpdateSmelter(); smelter.UpdateSmelter();
                Assert.Equal(0, furnace.GetQueueSize());
                Assert.Equal(1, smelter.GetQueueSize());
                Assert.Equal(3, Object.FindObjectsOfType<ItemDrop>().Count(d => Utils.GetPrefabName(d.gameObject) == "Copper" && d.GetComponent<ZNetView>().IsValid()));

                Set(OneFurnace.Enabled, false);
                Engine.Run(2);
                // Off again, the prefab holds its single conversion, the furnace refuses copper
                // and the smelter still takes it.
                Assert.Single(prefab.m_conversion);
                Assert.False(furnace.IsItemAllowed("CopperOre"));
                Assert.True(smelter.IsItemAllowed("CopperOre"));
                Assert.Contains(game.Logs, l => l.Contains("The blast furnace is back to the ore the game gives it"));
            }
            finally { Set(OneFurnace.Enabled, false); Set(OneFurnace.BlastFurnaceSpeed, 1f); Leave(); }
        }
    
        /// <summary>
        /// A greyling with a trait drops 2 resin, 3 with better loot on and 4 at strength 2.
        /// Without a trait it drops 2 again.
        /// </summary>
        [Fact]
        public void CreaturesWithATraitDropMoreWhileBetterLootIsOn()
        {
            Host();
            Player me = Player.m_localPlayer;
            Set(Affixes.Enabled, true);
            Set(Affixes.Chance, 100);
            // With these three weights at 0, Hardy is the only trait left, and a chance of 100
            // gives every greyling a trait.
            foreach (var w in new[] { Affixes.ShieldedWeight, Affixes.EnragedWeight, Affixes.ReflectiveWeight }) Set(w, 0);
            try
            {
                // Sums the stack sizes of valid resin drops within 3 m of a spot. Kills are spaced
                // 10 m apart, so earlier drops never reach the count.
                int Resin(Vector3 near) => Object.FindObjectsOfType<ItemDrop>().Where(d => d.m_itemData.m_shared.m_name == "$item_resin" && d.GetComponent<ZNetView>().IsValid() && Vector3.Distance(d.transform.position, near) < 3f).Sum(d => d.m_itemData.m_stack);
                // Spawns a greyling and kills it with a 1000-damage hit from the player, so the
                // drops count as the player's kill. It then counts the resin that falls at that
                // spot.
                int Kill(Vector3 at)
                {
                    Character greyling = Object.Instantiate(Prefab("Greyling"), at, Quaternion.identity).GetComponent<Character>();
                    Engine.Run(1);
                    HitData hit = new HitData(1000f);
                    hit.SetAttacker(me);
                    greyling.Damage(hit);
                    Engine.Run(2);
                    return Resin(at);
                }

                Assert.Equal(2, Kill(new Vector3(30, 0, 0)));
                Set(Affixes.BetterLoot, true);
                // Better loot on at strength 1 adds one resin, 2 → 3.
                Assert.Equal(3, Kill(new Vector3(40, 0, 0)));
                Set(Affixes.Strength, 2f);
                // Strength 2 adds two, 2 → 4.
                Assert.Equal(4, Kill(new Vector3(50, 0, 0)));
                // Without a trait, the loot stays the game's.
                Set(Affixes.Chance, 0);
                // Chance 0 means no trait, so better loot adds nothing and the drop is the base 2.
                Assert.Equal(2, Kill(new Vector3(60, 0, 0)));
            }
            finally { Set(Affixes.Enabled, false); Set(Affixes.BetterLoot, false); Set(Affixes.Strength, 1f); Set(Affixes.Chance, 10); foreach (var w in new[] { Affixes.ShieldedWeight, Affixes.HardyWeight, Affixes.EnragedWeight, Affixes.ReflectiveWeight }) Set(w, 25); Leave(); }
        }

        /// <summary>
        /// The hip lantern recipe is enabled by its setting and crafted through the inventory
        /// window. Worn, the lantern lights at range 20 and the set intensity, and both drop while
        /// the player crouches.
        /// </summary>
        [Fact]
        public void HipLanternIsMadeWhileItsSettingIsOnAndWornItShinesAndDimsWhileCrouching()
        {
            Host();
            Player me = Player.m_localPlayer;
            me.m_waterLevel = -100f;
            try
            {
                Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "MP_HipLantern");
                // The recipe exists from the start but stays disabled until the setting is on.
                Assert.False(recipe.m_enabled);
                Set(Lanterns.HipLantern, true);
                Set(Lanterns.HipLight, 2f);
                Engine.Run(2);
                Assert.True(recipe.m_enabled);
                Assert.Equal(new[] { "Bronze:2", "Resin:4", "SurtlingCore:1" }, recipe.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));

                // Exactly the recipe's materials are added, then it is crafted through the window.
                // The three seconds cover the crafting time.
                foreach (Piece.Requirement need in recipe.m_resources) me.GetInventory().AddItem(need.m_resItem.gameObject, need.m_amount);
                InventoryGui.instance.Show();
                InventoryGui.instance.m_selectedRecipe = recipe;
                InventoryGui.instance.OnCraftPressed();
                Engine.RunSeconds(3f);
                InventoryGui.instance.Hide();
                ItemDrop.ItemData lantern = me.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "MP_HipLantern");
                // No bronze left shows the materials were used up.
                Assert.Equal(0, me.GetInventory().CountItems("$item_bronze"));

                Assert.True(me.EquipItem(lantern));
                Engine.Run(2);
                // The light is found under the player's attach_Hips.
                Light light = me.transform.Find("attach_Hips").GetComponentInChildren<Light>();
                // Standing: range 20, with intensity following HipLight's 2.
                Assert.Equal(20f, light.range, 3);
                Assert.Equal(2f, light.intensity, 3);
                Input.Tap(KeyCode.LeftControl); Engine.Run(3);
                Assert.True(me.IsCrouching());
                // Crouching: range 9 and intensity 0.7.
                Assert.Equal(9f, light.range, 3);
                Assert.Equal(0.7f, light.intensity, 3);
            }
            finally { Set(Lanterns.HipLantern, false); Set(Lanterns.HipLight, 1f); Leave(); }
        }

        /// <summary>
        /// Bright and wisp lanterns in the hammer table are enabled and disabled by their setting.
        /// A bright lantern lights to 24, and a wisp lantern's clear range is 8 at radius 1, 16 at
        /// radius 2 and 20 with the global key set.
        /// </summary>
        [Fact]
        public void BrightAndWispLanternsJoinTheHammerWithTheirSettingLightFurtherAndWispsClearWider()
        {
            Host();
            try
            {
                PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
                // The four lantern pieces are in the hammer's table from the start, and the
                // setting only flips their enabled flag.
                Piece[] lanterns = hammer.m_pieces.Where(p => p.name.StartsWith("MP_BrightLantern_") || p.name.StartsWith("MP_WispLantern_")).Select(p => p.GetComponent<Piece>()).ToArray();
                Assert.Equal(4, lanterns.Length);
                Assert.All(lanterns, p => Assert.False(p.m_enabled));
                Set(Lanterns.BrightLanterns, true);
                Engine.Run(2);
                Assert.All(lanterns, p => Assert.True(p.m_enabled));
                Assert.Equal(new[] { "Copper:2", "Crystal:1", "Wisp:2" }, lanterns.Single(p => p.name == "MP_WispLantern_Pole").m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));

                // A placed bright lantern lights three times the dvergr lantern's reach; a wisp lantern clears the mist as a Wisplight does.
                GameObject bright = Object.Instantiate(Prefab("MP_BrightLantern_Wall"), new Vector3(30, 0, 0), Quaternion.identity);
                GameObject wisp = Object.Instantiate(Prefab("MP_WispLantern_Pole"), new Vector3(40, 0, 0), Quaternion.identity);
                Made.Add(bright); Made.Add(wisp);
                Engine.RunSeconds(1f);
                // Light range 24 for the bright wall lantern.
                Assert.Equal(24f, bright.GetComponentInChildren<Light>().range, 3);
                ParticleSystemForceField field = wisp.GetComponentInChildren<Demister>().m_forceField;
                // The demister's force field end range is the wisp lantern's clear range: 8 at the
                // default radius.
                Assert.Equal(8f, field.endRange, 3);

                Set(Lanterns.WispRadius, 2f);
                Engine.RunSeconds(3f);
                // WispRadius 2 doubles it to 16.
                Assert.Equal(16f, field.endRange, 3);
                ZoneSystem.instance.SetGlobalKey("defeated_queen");
                Engine.RunSeconds(3f);
                // With that global key set, the range becomes 20; the finally removes the key
                // again.
                Assert.Equal(20f, field.endRange, 3);

                Set(Lanterns.BrightLanterns, false);
                Engine.Run(2);
                Assert.All(lanterns, p => Assert.False(p.m_enabled));
            }
            finally { Set(Lanterns.BrightLanterns, false); Set(Lanterns.WispRadius, 1f); ZoneSystem.instance?.RemoveGlobalKey("defeated_queen"); Leave(); }
        }

        /// <summary>
        /// Includes texts under inactive parents but keeps only those whose own object is active,
        /// and returns their text.
        /// </summary>
        private static string[] Labels() => Hud.instance.m_rootObject.GetComponentsInChildren<UnityEngine.UI.Text>(true).Where(t => t.gameObject.activeSelf).Select(t => t.text).ToArray();

        /// <summary>
        /// Tameable creatures nearby get hud labels for their taming progress and breeding state,
        /// and those labels follow each state in turn.
        /// </summary>
        [Fact]
        public void TameableCreaturesNearbyCarryLabelsOfTheirTamingOrBreedingState()
        {
            Host();
            Set(Plugin.ShowTamingProgress, true);
            Set(Plugin.ShowBreedingStatus, true);
            try
            {
                // Feeding times are written in ticks counted back from this now, so each Fed call
                // sets an exact age.
                long now = ZNet.instance.GetTime().Ticks;
                Tameable Wolf(Vector3 at)
                {
                    GameObject go = Object.Instantiate(Prefab("Wolf"), at, Quaternion.identity);
                    Made.Add(go);
                    Tameable wolf = go.GetComponent<Tameable>();
                    // Every wolf gets 600 s of taming and 300 s of being fed, which the
                    // percentages and times below come from.
                    wolf.m_tamingTime = 600f;
                    wolf.m_fedDuration = 300;
                    return wolf;
                }
                void Fed(Tameable wolf, double secondsAgo) => wolf.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameLastFeeding, now - System.TimeSpan.FromSeconds(secondsAgo).Ticks);

                // A wild wolf fed a minute ago, a quarter of its taming left.
                Tameable wild = Wolf(new Vector3(12, 0, 12));
                Engine.Run(1);
                // 150 s left of 600 is 75% tame. Fed 60 s ago, it has 240 s of feeding left, shown
                // starting with 4.
                wild.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameTimeLeft, 150f);
                Fed(wild, 60);
                Engine.RunSeconds(1f);
                Assert.Contains(Labels(), l => l.Contains("75% tame, 2") && l.Contains("Fed for 4"));

                // A tame breeder: hungry, then alone, then with a partner, then crowded at half the cap.
                Tameable mother = Wolf(new Vector3(-5, 0, 5));
                Procreation breeder = mother.gameObject.AddComponent<Procreation>();
                // Cap 3 creatures within 10 m, a partner needed within 4 m, 4 love points to
                // breed.
                breeder.m_maxCreatures = 3; breeder.m_totalCheckRange = 10f; breeder.m_partnerCheckRange = 4f; breeder.m_requiredLovePoints = 4;
                mother.Tame();
                Engine.RunSeconds(1f);
                // Never fed, the tame mother is hungry.
                Assert.Contains(Labels(), l => l.Contains("Hungry: it breeds once fed"));
                Fed(mother, 0);
                Engine.RunSeconds(1f);
                Assert.Contains(Labels(), l => l.Contains("No partner within 4 m"));
                // The partner stands 1 m away, well within 4 m. The wild wolf is about 18 m off
                // and is left out of the 10 m count, so 2 of 3 are here.
                Wolf(new Vector3(-6, 0, 5)).Tame();
                Engine.RunSeconds(1f);
                Assert.Contains(Labels(), l => l.Contains("Ready to breed: love 0/4, 2/3 here"));
                Set(Plugin.BreedingLimitMultiplier, 0.5f);
                Engine.RunSeconds(1f);
                // Half the cap is 3 × 0.5 = 1.5, shown as a cap of 2, which the two wolves fill.
                Assert.Contains(Labels(), l => l.Contains("Crowded: 2/2 within 10 m"));
            }
            finally { Set(Plugin.ShowTamingProgress, false); Set(Plugin.ShowBreedingStatus, false); Set(Plugin.BreedingLimitMultiplier, 1f); Leave(); }
        }

        /// <summary>
        /// Rain spares pieces named in the spares list, pieces of a listed material and pieces
        /// inside a fire's heat. It wears the rest at the rain wear share, and wears nothing once
        /// rain decay is off.
        /// </summary>
        [Fact]
        public void RainSparesTheNamedPiecesMaterialsAndFiresAndWearsTheRestAtItsShare()
        {
            Host();
            // Builds a piece through Unbuilt, names it and gives it a WearNTear of the given
            // material before activating it.
            WearNTear Built(string name, WearNTear.MaterialType material, Vector3 at)
            {
                Piece piece = Unbuilt(name, at);
                piece.m_name = "$piece_" + name;
                WearNTear wear = piece.gameObject.AddComponent<WearNTear>();
                wear.m_materialType = material;
                piece.gameObject.SetActive(true);
                return wear;
            }
            string was = EnvMan.instance.m_debugEnv;
            // The list names a material, stone, and a piece, wood_wall_roof. The roof is spared by
            // its name and the stone wall by its material.
            Waterproofing.RainSpares.Entry.Value = "stone, wood_wall_roof";
            Set(Plugin.RainWearMultiplier, 0.5f);
            try
            {
                WearNTear wall = Built("wood_wall", WearNTear.MaterialType.Wood, new Vector3(10, 0, 0));
                WearNTear roof = Built("wood_wall_roof", WearNTear.MaterialType.Wood, new Vector3(12, 0, 0));
                WearNTear stone = Built("stone_wall_1x1", WearNTear.MaterialType.Stone, new Vector3(14, 0, 0));
                WearNTear warm = Built("wood_wall", WearNTear.MaterialType.Wood, new Vector3(30, 0, 0));
                // A heat area with a 3 m radius at x 31 covers the warm wall at x 30.
                GameObject fire = new GameObject("fire_heat");
                Made.Add(fire);
                fire.transform.position = new Vector3(31, 0, 0);
                fire.AddComponent<SphereCollider>().radius = 3f;
                fire.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat;
                Waterproofing.FiresKeepRainOff.Entry.Value = true;
                // The debug environment forces rain; its old value is restored in the finally.
                EnvMan.instance.m_debugEnv = "Rain";
                Engine.RunSeconds(130f);
                // Two minutes of rain: at half the share one of the two rounds wears the open wall.
                Assert.Equal(0.95f, wall.GetHealthPercentage(), 3);
                Assert.Equal(1f, roof.GetHealthPercentage());
                Assert.Equal(1f, stone.GetHealthPercentage());
                Assert.Equal(1f, warm.GetHealthPercentage());

                // Rain decay off: another 65 s leaves the wall at 0.95.
                Set(Plugin.BuildingsDecayInRain, false);
                Engine.RunSeconds(65f);
                Assert.Equal(0.95f, wall.GetHealthPercentage(), 3);
            }
            finally { EnvMan.instance.m_debugEnv = was; Waterproofing.RainSpares.Entry.Value = ""; Waterproofing.FiresKeepRainOff.Entry.Value = false; Set(Plugin.RainWearMultiplier, 1f); Set(Plugin.BuildingsDecayInRain, true); Leave(); }
        }

        /// <summary>
        /// The hoe's reset-ground piece is enabled by its setting and puts ground raised with the
        /// hoe back to unmodified.
        /// </summary>
        [Fact]
        public void ResetGroundOnTheHoePutsRaisedGroundBackWhileItsSettingIsOn()
        {
            Host();
            Player me = Player.m_localPlayer;
            me.m_waterLevel = -100f;
            try
            {
                PieceTable hoe = ObjectDB.instance.GetItemPrefab("Hoe").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
                Piece reset = hoe.m_pieces.Single(p => p.name == "MP_ResetGround").GetComponent<Piece>();
                Assert.False(reset.m_enabled);
                Set(Features.ResetGround, true);
                Engine.Run(2);
                Assert.True(reset.m_enabled);

                Equip(me, "Hoe");
                // The stones pay for the raise.
                me.GetInventory().AddItem(Prefab("Stone"), 2);
                me.SetSelectedPiece(hoe.m_pieces.FindIndex(p => p.name == "raise"));
                Input.Tap(KeyCode.Mouse0); Engine.Run(2);
                // The terrain compiler is found at the point the player places at, that distance
                // straight ahead.
                TerrainComp compiler = TerrainComp.FindTerrainCompiler(me.transform.position + me.transform.forward * me.m_placeDistance);
                // The private height flags are read once through reflection. The same array is
                // checked after the reset, so the test relies on the flags being cleared in place.
                bool[] changed = (bool[])typeof(TerrainComp).GetField("m_modifiedHeight", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(compiler);
                Assert.Contains(true, changed);

                me.SetSelectedPiece(hoe.m_pieces.FindIndex(p => p.name == "MP_ResetGround"));
                Input.Tap(KeyCode.Mouse0); Engine.Run(2);
                Assert.DoesNotContain(true, changed);
            }
            finally { Set(Features.ResetGround, false); Leave(); }
        }

        /// <summary>
        /// A worn wishbone finds ore rocks nearby and adds a saved Icon3 pin for each one within 40
        /// m. The pin is named by the label setting or by the ore's word, and the same rock never
        /// gets a second pin.
        /// </summary>
        [Fact]
        public void TheWornWishboneFindsOreRocksAndTheirPinsGoOnYourMapByTheirOre()
        {
            Host();
            Player me = Player.m_localPlayer;
            Set(WishboneFinder.Finds, true);
            OrePins.Enabled.Value = true;
            // Copper pins get the label Copper; tin has no label and uses its word.
            OrePins.Labels.Value = "CopperOre=Copper";
            Localization.instance.AddWord("item_tinore", "Tin ore");
            Localization.instance.AddWord("item_copperore", "Copper ore");
            try
            {
                // The object stays inactive while its parts are added, so the MineRock5 only wakes
                // on SetActive(true), with its drop table already set.
                void Rock(string ore, Vector3 at)
                {
                    GameObject go = new GameObject("rock4_" + ore);
                    Made.Add(go);
                    go.SetActive(false);
                    go.transform.position = at;
                    go.AddComponent<ZNetView>();
                    go.AddComponent<BoxCollider>();
                    DropTable drops = new DropTable();
                    // Ore weight 2 against stone 1 in each rock's drop table.
                    drops.m_drops.Add(new DropTable.DropData { m_item = Prefab(ore), m_weight = 2f });
                    drops.m_drops.Add(new DropTable.DropData { m_item = Prefab("Stone"), m_weight = 1f });
                    go.AddComponent<MineRock5>().m_dropItems = drops;
                    go.SetActive(true);
                }
                Rock("CopperOre", new Vector3(20, 0, 0));
                Rock("TinOre", new Vector3(0, 0, 30));
                // The resin rock is not an ore rock and must not be found.
                Rock("Resin", new Vector3(-20, 0, 0));
                Rock("CopperOre", new Vector3(45, 0, 0));
                // The map's private pin list is read through reflection to count pins.
                List<Minimap.PinData> pins = (List<Minimap.PinData>)typeof(Minimap).GetField("m_pins", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(Minimap.instance);
                // The player's arrival shout leaves the map first.
                Engine.RunSeconds(6f);
                // The count is taken once the arrival shout is gone, and 4 more seconds show
                // nothing else adds pins before the wishbone is worn.
                int before = pins.Count;
                Engine.RunSeconds(4f);
                Assert.Equal(before, pins.Count);

                GameObject wishbone = ObjectDB.instance.GetItemPrefab("Wishbone");
                // A copy of the wishbone's item data with its drop prefab set is added at slot (1,
                // 0) and equipped.
                ItemDrop.ItemData worn = wishbone.GetComponent<ItemDrop>().m_itemData.Clone();
                worn.m_dropPrefab = wishbone;
                Assert.True(me.GetInventory().AddItem(worn, new Vector2i(1, 0)));
                Assert.True(me.EquipItem(worn));
                Engine.RunSeconds(4f);
                // The copper rock 45 m off is found, but lies past the 40 m the pins reach.
                Assert.Equal(3, WishboneFinder.Known.Count);
                Minimap.PinData[] added = pins.Skip(before).ToArray();
                // Sorted pin names: Copper from the label, Tin ore from the word added above.
                Assert.Equal(new[] { "Copper", "Tin ore" }, added.Select(p => p.m_name).OrderBy(n => n));
                Assert.All(added, p => Assert.True(p.m_type == Minimap.PinType.Icon3 && p.m_save));
                Engine.RunSeconds(4f);
                // Four more seconds add no pins, so known rocks are not pinned again.
                Assert.Equal(before + 2, pins.Count);
            }
            finally
            {
                Set(WishboneFinder.Finds, false); OrePins.Enabled.Value = false; OrePins.Labels.Value = ""; WishboneFinder.Known.Clear();
                // The two words go again: later tests read the ores' own $ names.
                var words = (Dictionary<string, string>)typeof(Localization).GetField("m_translations", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(Localization.instance);
                words.Remove("item_tinore"); words.Remove("item_copperore");
                Leave();
            }
        }

        /// <summary>
        /// The enchanting window is run after each Player.Update only while enchanting is on, which
        /// shows in its timing line.
        /// </summary>
        [Fact]
        public void TheEnchantingWindowIsDrivenAfterEachPlayerUpdateWhileEnchantingIsOn()
        {
            Host();
            // The detailed log setting is turned on so the timing report is filled, and its old
            // value is restored afterwards.
            bool timing = Plugin.DetailedLog.Entry.Value;
            Plugin.DetailedLog.Entry.Value = true;
            try
            {
                // Takes the report line for the enchanting window, or null when there is none.
                string Driven() => Timing.Report().FirstOrDefault(l => l.StartsWith("The enchanting window after Player.Update:"));
                string before = Driven();
                Engine.Run(3);
                // With enchanting off, three frames leave the line unchanged.
                Assert.Equal(before, Driven());
                Enchanting.On = true;
                Engine.Run(3);
                // Once on, three frames change the line, so the window now runs.
                Assert.NotEqual(before, Driven());
            }
            finally { Enchanting.On = false; Plugin.DetailedLog.Entry.Value = timing; Leave(); }
        }
    }
}
