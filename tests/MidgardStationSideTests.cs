// Tests of 002_MidgardPlus's own members (patches, chests, tools), run through the plugin as
// the host loads it: the station's side of its queue, the tame skill line and trait tag, the factions' creatures kept
// from traits, the hammer copy's tilt, the quiver's order and a chest open on another machine.
using System.Linq;
using MidgardPlus;
using MidgardPlus.Content;
using UnityEngine;
using Xunit;

namespace Tests
{
    public partial class MidgardMiscTests
    {
        /// <summary>
        /// With no plan the smelter takes any ore and counts nothing. With a plan, it takes only
        /// the plan's head, counts each ore taken and refuses everything while paused. With queues
        /// off it neither follows nor counts the plan.
        /// </summary>
        [Fact]
        public void AQueuedStationTakesOnlyTheHeadOfItsPlanCountsItAndTakesNothingWhilePaused()
        {
            Host();
            // Queues are switched on before the smelter is made, and the finally switches them off
            // again so later tests see plain stations.
            Set(StationQueue.Queues, true);
            try
            {
                GameObject made = Object.Instantiate(Prefab("smelter"), new Vector3(0, 0, 6), Quaternion.identity);
                Made.Add(made);
                Smelter smelter = made.GetComponent<Smelter>();
                // The test writes the plan and pause keys straight into the smelter's ZDO and
                // reads the done counter from it, so the station's behaviour is driven only by
                // what that ZDO holds.
                ZDO zdo = made.GetComponent<ZNetView>().GetZDO();
                // No plan: the smelter takes any of its ores.
                Assert.True(smelter.QueueOre("TinOre"));
                // With no plan the done counter stays at 0 even though the ore was taken: only ore
                // taken against a plan is counted.
                Assert.Equal(0, zdo.GetInt("MP_StationQueueDone", 0));

                // Trace of this plan: the head is CopperOre with 2 to go, so TinOre is refused.
                // Two CopperOre are taken, and the head then moves on to TinOre, which refuses the
                // third CopperOre. TinOre is then taken, for 2 + 1 = 3 counted.
                zdo.Set("MP_StationQueue", "0|CopperOre:2,TinOre:1");
                Assert.False(smelter.QueueOre("TinOre"));
                Assert.True(smelter.QueueOre("CopperOre"));
                Assert.True(smelter.QueueOre("CopperOre"));
                Assert.False(smelter.QueueOre("CopperOre"));
                Assert.True(smelter.QueueOre("TinOre"));
                Assert.Equal(3, zdo.GetInt("MP_StationQueueDone", 0));
                // Done, without repeat: nothing more; with it, the plan comes round again.
                Assert.False(smelter.QueueOre("CopperOre"));
                // Changing the leading field from 0 to 1 lets the finished plan start over at
                // CopperOre. The counter goes on from 3 to 4 rather than starting again.
                zdo.Set("MP_StationQueue", "1|CopperOre:2,TinOre:1");
                Assert.True(smelter.QueueOre("CopperOre"));
                Assert.Equal(4, zdo.GetInt("MP_StationQueueDone", 0));

                // While paused even the head ore is refused and the counter stays at 4; unpausing
                // lets the same ore in and the count reaches 5.
                zdo.Set("MP_StationPaused", true);
                Assert.False(smelter.QueueOre("CopperOre"));
                zdo.Set("MP_StationPaused", false);
                Assert.True(smelter.QueueOre("CopperOre"));
                Assert.Equal(5, zdo.GetInt("MP_StationQueueDone", 0));
                // Six ores are in the queue: the TinOre taken with no plan, the two CopperOre and
                // the TinOre of the first round, and the CopperOre taken at the two points after
                // it. Refused calls add nothing.
                Assert.Equal(6, smelter.GetQueueSize());

                // Queues off, the plan is not followed nor counted.
                Set(StationQueue.Queues, false);
                // With queues off, CopperOre is taken against a plan the station would otherwise
                // follow, and the counter stays at 5.
                Assert.True(smelter.QueueOre("CopperOre"));
                Assert.Equal(5, zdo.GetInt("MP_StationQueueDone", 0));
            }
            finally { Set(StationQueue.Queues, false); Leave(); }
        }

        /// <summary>
        /// A tamed wolf's hud label shows its trait tags after its name and its summed skills on a
        /// second line while tame skills are on. It shows neither once they are off.
        /// </summary>
        [Fact]
        public void ATamesLabelCarriesItsSkillLineAndItsTraitsAfterItsName()
        {
            Host();
            Set(Plugin.ShowBreedingStatus, true);
            Set(TameSkills.Enabled, true);
            try
            {
                GameObject go = Object.Instantiate(Prefab("Wolf"), new Vector3(-5, 0, 5), Quaternion.identity);
                Made.Add(go);
                ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
                go.GetComponent<Tameable>().Tame();
                // The five values sum to 10 + 20 + 30 + 40 + 50 = 150, which the label shows
                // against 500.
                zdo.Set(TameSkills.SkillsKey, "10;20;30;40;50");
                // Two trait bits are set, 1 and 8, and the expected label shows two coloured tags
                // for them, in the order Swift then Mighty.
                zdo.Set(TameSkills.TraitsKey, 1 | 8);
                // A second of engine time lets the hud rebuild its labels from the ZDO values just
                // written.
                Engine.RunSeconds(1f);
                // Single both picks the wolf's label and fails if more than one visible text
                // carries the skill line.
                string label = Labels().Single(l => l.Contains("Skills 150/500"));
                Assert.Equal("$enemy_wolf <color=#73D9FF>Swift</color> <color=#FF8059>Mighty</color>\n<color=#c8b27a>Skills 150/500</color>", label);

                // Off, the label has neither.
                Set(TameSkills.Enabled, false);
                Engine.RunSeconds(1f);
                // Checks every visible text, so neither the skill line nor a trait tag may survive
                // anywhere on the hud.
                Assert.DoesNotContain(Labels(), l => l.Contains("Skills ") || l.Contains("Swift"));
            }
            finally { Set(Plugin.ShowBreedingStatus, false); Set(TameSkills.Enabled, false); Leave(); }
        }

        /// <summary>
        /// Fighters spawned for a garrison never get a trait, even when every other creature is
        /// certain to.
        /// </summary>
        [Fact]
        public void AGarrisonsFightersCarryNoTraitWhileOtherCreaturesDo()
        {
            Host();
            Set(Affixes.Enabled, true);
            // A chance of 100 with every weight but Hardy's at 0 makes Hardy the only trait any
            // creature can get. The boar below must then be Hardy, and the fighters' None can only
            // come from the garrison's own exemption.
            Set(Affixes.Chance, 100);
            foreach (var w in new[] { Affixes.ShieldedWeight, Affixes.EnragedWeight, Affixes.ReflectiveWeight }) Set(w, 0);
            Set(Affixes.HardyWeight, 100);
            try
            {
                var foes = new System.Collections.Generic.List<ZDOID>();
                // The foes list is filled with the ZDOIDs of the fighters this call spawns; two
                // are expected here.
                Factions.Garrison(new Vector3(30, 0, 30), 2, 2, 0, false, foes, null);
                Assert.Equal(2, foes.Count);
                foreach (ZDOID id in foes)
                {
                    // Each fighter is found from its ZDOID through its ZDO and the scene's live
                    // instance, so the checks run on the spawned creature itself.
                    Character fighter = ZNetScene.instance.FindInstance(ZDOMan.instance.GetZDO(id)).GetComponent<Character>();
                    Assert.Equal(Affix.None, Affixes.Of(fighter));
                    // The hover name is checked as well, since a trait would also show as a name
                    // prefix.
                    Assert.False(fighter.GetHoverName().StartsWith("Hardy"));
                }
                // A boar spawned outside any garrison, under the same settings, does take Hardy.
                Character boar = Spawn<Character>("Boar", new Vector3(3, 0, 0));
                Assert.Equal(Affix.Hardy, Affixes.Of(boar));
                // Ends the garrison at the same position it was started at.
                Factions.EndGarrison(new Vector3(30, 0, 30));
            }
            finally
            {
                Set(Affixes.Enabled, false); Set(Affixes.Chance, 0);
                Set(Affixes.ShieldedWeight, 100); Set(Affixes.EnragedWeight, 100); Set(Affixes.ReflectiveWeight, 100); Set(Affixes.HardyWeight, 100);
                Leave();
            }
        }

        /// <summary>
        /// The copy key takes the aimed chest's tilt onto the placement ghost and onto the piece
        /// then placed. Selecting another piece drops that tilt.
        /// </summary>
        [Fact]
        public void TheHammerCopyTakesTheAimedPiecesTiltOntoTheGhostAndThePiecePlacedUntilAnotherIsPicked()
        {
            Host();
            Player me = Player.m_localPlayer;
            me.m_waterLevel = -100f;
            // With no placement cost, TryPlacePiece below succeeds without the player carrying the
            // chest's materials.
            me.SetNoPlacementCost(true);
            Set(HammerCopy.Enabled, true);
            HammerCopy.Key.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.K);
            // The placement ghost is a private field, so it is read through reflection after each
            // change of selection.
            System.Reflection.FieldInfo ghostField = typeof(Player).GetField("m_placementGhost", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            try
            {
                Equip(me, "Hammer");
                PieceTable table = me.GetBuildTool();
                // The sign is selected first, so the later check that the selection became the
                // chest proves the copy key changed it.
                me.SetSelectedPiece(table.m_pieces.FindIndex(p => p.name == "sign"));
                // The chest stands 3 m ahead and 2 m up, tilted 20° about x and turned 90° about
                // y.
                GameObject chest = Object.Instantiate(Prefab("piece_chest_wood"), me.transform.position + me.transform.forward * 3f + Vector3.up * 2f, Quaternion.Euler(20f, 90f, 0f));
                Made.Add(chest);
                Engine.Run(1);
                Input.Tap(KeyCode.K); Engine.Run(2);
                Assert.Equal("piece_chest_wood", me.GetSelectedPiece().name);
                // The aimed chest is removed before the lookups, so the ghost and the chest placed
                // below are the only chests left.
                Object.DestroyImmediate(chest);
                Engine.Run(2);
                Quaternion tilt = Quaternion.Euler(20f, 0f, 0f);
                GameObject ghost = (GameObject)ghostField.GetValue(me);
                // The ghost must match the player's own rotation with the 20° tilt about x added,
                // within 0.1°.
                Assert.True(Quaternion.Angle(me.transform.rotation * tilt, ghost.transform.rotation) < 0.1f);

                // Places the copied piece, which must carry the same tilt as the ghost.
                Assert.True(me.TryPlacePiece(me.GetSelectedPiece()));
                // Excludes the ghost and keeps only objects with a valid ZNetView, so Single finds
                // just the chest that was placed.
                GameObject placed = Object.FindObjectsOfType<Piece>().Select(p => p.gameObject).Single(g => g.name.StartsWith("piece_chest_wood") && g != ghost && g.GetComponent<ZNetView>() != null && g.GetComponent<ZNetView>().IsValid());
                Made.Add(placed);
                Assert.True(Quaternion.Angle(me.transform.rotation * tilt, placed.transform.rotation) < 0.1f);

                // Another piece picked drops the tilt.
                me.SetSelectedPiece(table.m_pieces.FindIndex(p => p.name == "sign"));
                Engine.Run(2);
                // After the sign is picked again, its ghost carries only the player's rotation.
                Assert.True(Quaternion.Angle(me.transform.rotation, ((GameObject)ghostField.GetValue(me)).transform.rotation) < 0.1f);
            }
            finally { Set(HammerCopy.Enabled, false); HammerCopy.Key.Value = NoKey; me.SetNoPlacementCost(false); Leave(); }
        }

        /// <summary>
        /// The ammo switch goes to the next kind in name order by default, and in the bag's order
        /// while the quiver bar is on.
        /// </summary>
        [Fact]
        public void WithTheQuiverBarOnTheAmmoSwitchFollowsTheBagsOrderInsteadOfTheNames()
        {
            Host();
            Player me = Player.m_localPlayer;
            me.m_waterLevel = -100f;
            Plugin.AmmoSwitchKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.Q);
            try
            {
                Assert.True(me.EquipItem(Give(me, "BowFineWood", 1)));
                ItemDrop.ItemData wood = Give(me, "ArrowWood", 30);
                // A third kind, by name between the other two, in the bag between them.
                ItemDrop.ItemData fire = wood.Clone();
                fire.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_arrow_fire", m_itemType = ItemDrop.ItemData.ItemType.Ammo, m_ammoType = wood.m_shared.m_ammoType, m_maxStackSize = 100 };
                Assert.True(me.GetInventory().AddItem(fire));
                // Bag order is now wood, fire, carapace; name order is carapace, fire, wood.
                Give(me, "ArrowCarapace", 20);

                // Wood arrows are made the current ammo before each switch, so both switches start
                // from the same point.
                AmmoReadout.Pick(me, wood);
                Input.Tap(KeyCode.Q); Engine.Run(2);
                // By name, wood is last, so the switch wraps round to carapace.
                Assert.Equal("Now shooting $item_arrow_carapace", LastMessage());

                Quiver.Bar.Entry.Value = true;
                AmmoReadout.Pick(me, wood);
                Input.Tap(KeyCode.Q); Engine.Run(2);
                // By bag order, the kind after wood is fire.
                Assert.Equal("Now shooting $item_arrow_fire", LastMessage());
            }
            finally { Quiver.Bar.Entry.Value = false; Plugin.AmmoSwitchKey.Value = NoKey; Leave(); }
        }

        /// <summary>
        /// A chest marked open by another session that owns its ZDO refuses the lock key. The same
        /// mark counts for nothing once this session owns the ZDO again.
        /// </summary>
        [Fact]
        public void AChestOpenOnAnotherMachineIsInUseForTheLockKeyUntilThatMachineLetsItGo()
        {
            Host();
            Player me = Player.m_localPlayer;
            Set(ChestLock.Enabled, true);
            ChestLock.Key.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.L);
            try
            {
                Container chest = Chest(new Vector3(0, 0, 2), me.GetPlayerID());
                ZDO zdo = chest.GetComponent<ZNetView>().GetZDO();
                Engine.Run(1);
                // Opened here, it carries this session's mark until it is closed.
                InventoryGui.instance.Show(chest);
                Engine.Run(2);
                // While the chest is open here, its ZDO carries this session's id under
                // MP_ChestOpenBy.
                Assert.Equal(ZDOMan.GetSessionID(), zdo.GetLong("MP_ChestOpenBy", 0L));
                InventoryGui.instance.Hide();
                Engine.Run(2);
                // Hiding the inventory clears the mark back to 0.
                Assert.Equal(0L, zdo.GetLong("MP_ChestOpenBy", 0L));

                // Open on another machine, which holds it: the lock key refuses.
                zdo.SetOwner(4242L);
                zdo.Set("MP_ChestOpenBy", 4242L);
                Input.Tap(KeyCode.L); Engine.Run(2);
                Assert.Equal("$msg_inuse", LastMessage());
                // InUseAnywhere agrees with the refusal the lock key gave.
                Assert.True(SharedChests.InUseAnywhere(chest));
                // That machine gone, the chest back with this one: the mark left behind counts for nothing.
                zdo.SetOwner(ZDOMan.GetSessionID());
                Input.Tap(KeyCode.L); Engine.Run(2);
                Assert.Equal("Chest locked", LastMessage());
            }
            finally { Set(ChestLock.Enabled, false); ChestLock.Key.Value = NoKey; Leave(); }
        }
    }
}
