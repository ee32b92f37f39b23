// More tests of 002_MidgardPlus's world features, run through the plugin as the host loads it: the
// longship's fittings (their looks, the bigger hold, the surtling boost and the post that sells them); the boss
// director's cues and stages; the Mosskin's body, swing, ragdoll and music; the village news that pays coins;
// the village folk's lore.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using MidgardPlus;
using MidgardPlus.Content;
using UnityEngine;
using Xunit;

namespace Tests
{
    public partial class MidgardWorldTests
    {
        /// <summary>A host of a world of its own name, not waiting for its locations.</summary>
        private static void QuickHost([CallerMemberName] string test = null) =>
            GameStart.Start(GameStart.Role.Host, Game.FreePort(), "Tester", test);

        /// <summary>A longship of the game's prefab, afloat near the player, and the rig the mod gave it.</summary>
        private static ShipKitRig Longship()
        {
            // Instantiates the game's own longship prefab at (6, 0, 6) and runs two frames, so the
            // mod's start-up code can attach its rig before the rig is read. GetComponent returns
            // null if no ShipKitRig was added, and the first ship test checks for that.
            GameObject ship = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("VikingShip"), new Vector3(6f, 0f, 6f), Quaternion.identity);
            Engine.Run(2);
            return ship.GetComponent<ShipKitRig>();
        }

        /// <summary>
        /// Searches every descendant, inactive ones included, because most fittings are hidden
        /// until their bits are set. First throws when no child has the name, so a missing part
        /// fails the test with an exception rather than a null.
        /// </summary>
        private static Transform Part(ShipKitRig rig, string name) =>
            rig.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        /// <summary>
        /// Puts n of the named prefab into the local player's inventory; the purchase tests use it
        /// to stand in for gathered materials.
        /// </summary>
        private static void Give(string item, int n) => Player.m_localPlayer.GetInventory().AddItem(item, n, 1, 0, 0L, "");

        /// <summary>
        /// CountItems matches the shared item name (such as $item_deerhide), not the prefab name.
        /// The prefab name is therefore turned into that name through ObjectDB's item prefab first.
        /// </summary>
        private static int Count(string item) =>
            Player.m_localPlayer.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

        /// <summary>
        /// Wraps each longship test in a hosted world with the ship kit turned on. The settings are
        /// written before QuickHost so the world starts with them. CostPercent is not reset on
        /// dispose, but every new Ships sets it back to 100, so the test that lowers it to 50 does
        /// not carry over.
        /// </summary>
        private sealed class Ships : IDisposable
        {
            public Ships(bool boost = false)
            {
                Set(ShipKit.Enabled, true);
                Set(ShipKit.BoostEnabled, boost);
                Set(ShipKit.CostPercent, 100);
                QuickHost();
            }

            public void Dispose()
            {
                // The world is stopped before the features are switched off, so no rig is left
                // running with its feature disabled.
                GameStart.Stop();
                Set(ShipKit.Enabled, false);
                Set(ShipKit.BoostEnabled, false);
            }
        }

        [Fact]
        public void TheLongshipShowsTheFittingsItsDataHoldsAndLowersItsMast()
        {
            using (new Ships())
            {
                // Nothing has been written to the ship's data yet, so the Customize group must
                // start hidden. The mast renderer is forced on so the later check that a lowered
                // mast disables it means something. The 0.6 s waits used throughout give the rig
                // time to pick up changes to its ZDO.
                ShipKitRig rig = Longship();
                Assert.NotNull(rig);
                ZDO zdo = rig.View.GetZDO();
                Transform customize = Part(rig, "Customize");
                Renderer mast = Part(rig, "mast").GetComponent<Renderer>();
                mast.enabled = true;
                Engine.RunSeconds(0.6f);
                Assert.False(customize.gameObject.activeSelf);

                // Tent (3), lantern (1), dyed sails (2) and a mast that lowers (0); the mast flag set, the lantern dark.
                zdo.Set("MP_lsu", (1 << 0) | (1 << 1) | (1 << 2) | (1 << 3));
                // Two flag bits are set together; per the note above, together they mean a lowered
                // mast and a dark lantern. Which bit stands for which is not separated here.
                zdo.Set("MP_lsu_flags", 1 | 2);
                // Indexes ShipKit.Tints; the sail check below compares against Tints[2].
                zdo.Set("MP_lsu_tint", 2);
                // A store count of 1 shows the barrel but not the crate; the next test shows that
                // each unit of this count adds a row to the hold.
                zdo.Set("MP_lsu_store", 1);
                Engine.RunSeconds(0.6f);
                // The Customize group appears once any fitting bit is set.
                Assert.True(customize.gameObject.activeSelf);
                Assert.True(Part(rig, "ShipTen2").gameObject.activeSelf);
                Assert.False(Part(rig, "Shield1").gameObject.activeSelf);
                Assert.True(Part(rig, "barrel (1)").gameObject.activeSelf);
                Assert.False(Part(rig, "Container_crate").gameObject.activeSelf);
                // A lowered mast hides the lantern on it, and the mast's renderer and box.
                Assert.False(Part(rig, "TraderLamp").gameObject.activeSelf);
                Assert.True(rig.MastIsDown);
                Assert.False(mast.enabled);
                Assert.False(Part(rig, "mast").GetComponent<Collider>().enabled);
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                // The rig dyes the sail through a MaterialPropertyBlock on its renderer, not by
                // changing the shared material. The colour must be the tint's RGB with alpha
                // forced to 1 while no see-through setting is active.
                Part(rig, "Sail").GetComponent<Renderer>().GetPropertyBlock(block);
                Color dye = ShipKit.Tints[2];
                Assert.Equal(new Color(dye.r, dye.g, dye.b, 1f), block.GetColor(Shader.PropertyToID("_Color")));
                // The player's see-through sails: 0.75 leaves a quarter of the dyed sail.
                global::MidgardPlus.Core.ClearSails.See.Value = 0.75f;
                // See is a static setting shared by every test, so the finally block puts it back
                // to 0 even when the assertion fails.
                try
                {
                    Engine.RunSeconds(0.6f);
                    Part(rig, "Sail").GetComponent<Renderer>().GetPropertyBlock(block);
                    // Alpha is 1 minus See: 1 − 0.75 = 0.25, compared to three decimal places.
                    Assert.Equal(0.25f, block.GetColor(Shader.PropertyToID("_Color")).a, 3);
                }
                finally { global::MidgardPlus.Core.ClearSails.See.Value = 0f; }

                // A deck brazier in the game's floor brazier's looks, burning while it has fuel (its smoke left out).
                zdo.Set("MP_lsu", zdo.GetInt("MP_lsu") | (1 << 6));
                // Bit 6 is OR-ed onto the bits already set, so the tent, lantern, sails and mast
                // stay as they were.
                Engine.RunSeconds(0.6f);
                Transform brazier = Part(rig, "MP_ShipBrazier");
                Assert.True(brazier.gameObject.activeSelf);
                Assert.NotNull(brazier.Find("brazier_base"));
                // The fire group is a copy of the brazier's lit effects. It stays inactive while
                // MP_lsu_fuel is unset.
                Transform fire = brazier.Find("_enabled_high(Clone)");
                Assert.False(fire.gameObject.activeSelf);
                // The sequence check is ordered and exact: these four children in this order, with
                // nothing else (the smoke is absent).
                Assert.Equal(new[] { "Point light", "fx_Brazier_flames", "sfx_fire_loop", "FireWarmth" }, fire.Cast<Transform>().Select(t => t.name));
                // A single unit of fuel is enough to activate the fire group.
                zdo.Set("MP_lsu_fuel", 1);
                Engine.RunSeconds(0.6f);
                Assert.True(fire.gameObject.activeSelf);

                // The mast raised and the lantern lit; with the feature off the ship is bare again.
                zdo.Set("MP_lsu_flags", 0);
                // With the flags cleared, the mast's renderer comes back, and the lamp is shown
                // with its light on. A child named insects stays inactive.
                Engine.RunSeconds(0.6f);
                Assert.True(mast.enabled);
                Assert.True(Part(rig, "TraderLamp").gameObject.activeSelf);
                Assert.True(Part(rig, "Point light").GetComponent<Light>().enabled);
                Assert.False(Part(rig, "insects").gameObject.activeSelf);
                // Only the feature setting changes; the ZDO still holds every bit. The Customize
                // group still hides, and the sail's property block is emptied, so the ship's own
                // look returns without its data being erased.
                Set(ShipKit.Enabled, false);
                Engine.RunSeconds(0.6f);
                Assert.False(customize.gameObject.activeSelf);
                Part(rig, "Sail").GetComponent<Renderer>().GetPropertyBlock(block);
                Assert.True(block.isEmpty);
            }
        }

        [Fact]
        public void BarrelsAndCratesEachAddARowToTheHoldThatStaysWhenTheFeatureGoesOff()
        {
            using (new Ships())
            {
                ShipKitRig rig = Longship();
                // An unfitted longship has a three-row hold.
                Assert.Equal(3, rig.Hold.GetInventory().GetHeight());
                rig.View.GetZDO().Set("MP_lsu_store", 2);
                Engine.RunSeconds(0.6f);
                // Two barrels or crates add one row each: 3 + 2 = 5. Both the container's m_height
                // and its live inventory must agree.
                Assert.Equal(5, rig.Hold.m_height);
                Assert.Equal(5, rig.Hold.GetInventory().GetHeight());
                // The feature is turned off before the store count is cleared. The hold is not
                // shrunk back, so it keeps 5 rows.
                Set(ShipKit.Enabled, false);
                rig.View.GetZDO().Set("MP_lsu_store", 0);
                Engine.RunSeconds(0.6f);
                Assert.Equal(5, rig.Hold.GetInventory().GetHeight());
            }
        }

        [Fact]
        public void TheBoostKeyBurnsTheHoldsCoresToPushTheHullUntilTheyAreGone()
        {
            using (new Ships(boost: true))
            {
                // Setting five seconds per core keeps the burn-out check within a short run. The
                // finally block restores 60 s and rebinds the key to B.
                Set(ShipKit.SecondsPerCore, 5f);
                ShipKit.BoostKeyEntry.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.B);
                try
                {
                    ShipKitRig rig = Longship();
                    // Afloat on the sea (its surface at -10).
                    rig.transform.position = new Vector3(6f, -10f, 6f);
                    Player me = Player.m_localPlayer;
                    // Setting m_controlledShip directly makes the player count as this ship's
                    // helmsman, which the boost key is read for.
                    me.m_controlledShip = rig.Ship;
                    Input.Tap(KeyCode.B);
                    Engine.Run(2);
                    // With no core in the hold, the key press only produces a message and does not
                    // start the boost.
                    Assert.Equal("There is no surtling core aboard to burn.", LastMessage());

                    rig.Hold.GetInventory().AddItem("SurtlingCore", 1, 1, 0, 0L, "");
                    // The core is added and the sail set to Full before the key press, so a push
                    // can be seen in the same test.
                    rig.Ship.m_speed = Ship.Speed.Full;
                    Input.Tap(KeyCode.B);
                    Engine.Run(2);
                    Assert.Equal("The surtling boost burns.", LastMessage());
                    // The boost state is kept in the ship's ZDO as MP_boost.
                    Assert.True(rig.View.GetZDO().GetBool("MP_boost"));
                    // The core is taken from the hold as soon as the boost starts, not at the end
                    // of its five seconds.
                    Assert.Equal(0, rig.Hold.GetInventory().CountItems(ShipKit.CoreShared()));
                    // Pushed forward: the sail force by the strength, each physics step.
                    Assert.True(rig.GetComponent<Rigidbody>().linearVelocity.z > 0f);

                    // Five seconds at full sail burn the one core; then the boost stops and the helmsman is told.
                    Engine.RunSeconds(5.5f);
                    // After 5.5 s, longer than the 5 s one core gives, the flag is cleared and the
                    // helmsman is told.
                    Assert.False(rig.View.GetZDO().GetBool("MP_boost"));
                    Assert.Equal("The surtling cores are burnt out.", LastMessage());
                    float speed = rig.GetComponent<Rigidbody>().linearVelocity.z;
                    Engine.RunSeconds(0.5f);
                    // Two samples half a second apart are exactly equal, which shows the boost has
                    // stopped adding force.
                    Assert.Equal(speed, rig.GetComponent<Rigidbody>().linearVelocity.z);
                }
                finally { Set(ShipKit.SecondsPerCore, 60f); ShipKit.BoostKeyEntry.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.B); }
            }
        }

        [Fact]
        public void ThePostSellsTheNextFittingForItsCostTakesCoresAndAWreckLeavesTheCost()
        {
            using (new Ships())
            {
                ShipKitRig rig = Longship();
                ShipKitPost post = rig.GetComponentInChildren<ShipKitPost>(true);
                Player me = Player.m_localPlayer;
                // The post sits on the piece_nonsolid layer.
                Assert.Equal(LayerMask.NameToLayer("piece_nonsolid"), post.gameObject.layer);
                string hover = post.GetHoverText();
                // The hover text names the next fitting the ship does not yet have (a tent on a
                // bare ship) and its cost at CostPercent 100.
                Assert.StartsWith("Longship fittings\n[<color=yellow><b>E</b></color>] Fit a tent: 6 ", hover);

                // Interacting without the materials still returns true. It spends nothing and
                // lists the full cost with localized item names.
                Assert.True(post.Interact(me, false, false));
                Assert.Equal("To fit a tent you need 6 " + Localization.instance.Localize("$item_deerhide") + ", 4 " + Localization.instance.Localize("$item_wood") + ".", LastMessage());
                Give("DeerHide", 6);
                Give("Wood", 4);
                // After the materials are given, the purchase completes over the following frames.
                // Tent bit 3 is set, and all six hides are taken.
                Assert.True(post.Interact(me, false, false));
                Engine.Run(3);
                Assert.True(rig.Installed(3));
                Assert.Equal(0, Count("DeerHide"));

                // A second buyer of the same part (as by two players at once) is refused and paid back.
                ZPackage twice = new ZPackage();
                // This is a hand-built payload of two ints for the MP_ShipKit RPC, replaying a
                // purchase of the part the ship already has.
                twice.Write(1);
                twice.Write(0);
                Give("DeerHide", 6);
                rig.View.InvokeRPC("MP_ShipKit", twice);
                Engine.Run(3);
                Assert.Equal("The longship already has a tent; your materials are back.", LastMessage());
                // 12 = the 6 hides given just before + 6 paid back by the refusal. The refund is
                // the whole tent cost, added to the inventory.
                Assert.Equal(12, Count("DeerHide"));

                // Half the cost: the lantern for one bronze and two resin. A core only goes into a fitted brazier.
                Set(ShipKit.CostPercent, 50);
                Give("Bronze", 1);
                Give("Resin", 2);
                Assert.True(post.Interact(me, false, false));
                Engine.Run(3);
                Assert.True(rig.Installed(1));
                Give("SurtlingCore", 1);
                ItemDrop.ItemData core = me.GetInventory().GetAllItems().First(i => i.m_shared.m_name == ShipKit.CoreShared());
                // Before brazier bit 6 is set, the post refuses the core. The bit is then written
                // straight into the ZDO instead of being bought.
                Assert.False(post.UseItem(me, core));
                rig.View.GetZDO().Set("MP_lsu", rig.Bits | (1 << 6));
                Assert.True(post.UseItem(me, core));
                Engine.Run(3);
                Assert.Equal(1, rig.View.GetZDO().GetInt("MP_lsu_fuel"));
                // After feeding, the core is stored as MP_lsu_fuel, and CoresAboard counts it as
                // the one core on board.
                Assert.Equal(1, ShipKit.CoresAboard(rig));

                // Wrecked, the longship leaves what its tent, lantern and brazier cost.
                rig.GetComponent<WearNTear>().Destroy();
                Engine.Run(2);
                // Only active drops within 3 m of a point just above where the ship was spawned
                // are counted, so items elsewhere in the world do not affect the sums.
                List<ItemDrop> left = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => d.gameObject.activeInHierarchy && Vector3.Distance(d.transform.position, new Vector3(6f, 1f, 6f)) < 3f).ToList();
                Assert.Equal(3, left.Where(d => d.m_itemData.m_shared.m_name == "$item_deerhide").Sum(d => d.m_itemData.m_stack));
                Assert.Equal(1, left.Where(d => d.m_itemData.m_shared.m_name == "$item_iron").Sum(d => d.m_itemData.m_stack));
            }
        }

        /// <summary>The Mosskin (with the boss director on), spawned a few metres from the player.</summary>
        private static Humanoid Mosskin(float distance = 10f)
        {
            // Spawns the boss prefab distance metres along +x from the local player and runs two
            // frames before reading the Humanoid. The tests use this offset to place the boss
            // inside or outside a trigger range.
            GameObject made = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("MP_Mosskin"),
                Player.m_localPlayer.transform.position + new Vector3(distance, 0f, 0f), Quaternion.identity);
            Engine.Run(2);
            return made.GetComponent<Humanoid>();
        }

        /// <summary>
        /// Wraps each boss test: the Mosskin and the boss director are turned on before the host
        /// starts, and three frames let the world settle. Dispose stops the game before switching
        /// both features off.
        /// </summary>
        private sealed class Bosses : IDisposable
        {
            public Bosses()
            {
                Set(global::MidgardPlus.Content.Mosskin.Enabled, true);
                Set(BossDirector.Enabled, true);
                QuickHost();
                Engine.Run(3);
            }

            public void Dispose()
            {
                GameStart.Stop();
                Set(global::MidgardPlus.Content.Mosskin.Enabled, false);
                Set(BossDirector.Enabled, false);
            }
        }

        private static HitData Blow(float damage)
        {
            // Only blunt damage is set, so the health checks read the raw amount: Blow(100) takes
            // 100 health once nothing guards the boss.
            HitData hit = new HitData();
            hit.m_damage.m_blunt = damage;
            return hit;
        }

        [Fact]
        public void ABossIsIntroducedOnceItsStagesAreGuardedAndItsDeathIsShown()
        {
            using (new Bosses())
            {
                // BossCinema.Instance outlives a single test, so its record of played cues is
                // cleared before this test's checks.
                BossCinema.Instance.Played.Clear();
                Humanoid boss = Mosskin(80f);
                BossStage stage = boss.GetComponent<BossStage>();
                Assert.NotNull(stage);
                // The boss's stage component carries the profile whose Id appears in each cue
                // name, as in "intro mosskin".
                Assert.Equal("mosskin", stage.Profile.Id);

                // Out of the intro's reach nothing plays; within it, the intro once.
                Engine.Run(5);
                // At 80 m, five frames pass with no intro. At 20 m it plays once, so the intro's
                // reach lies between the two distances.
                Assert.Empty(BossCinema.Instance.Played);
                boss.transform.position = Player.m_localPlayer.transform.position + new Vector3(20f, 0f, 0f);
                Engine.Run(5);
                Assert.Equal(new[] { "intro mosskin" }, BossCinema.Instance.Played);
                Assert.Equal("The Mosskin comes!", LastMessage());

                // Past two thirds: the set piece keeps it unhurt for four seconds, and a ring of supers marks the ground.
                boss.Damage(Blow(boss.GetMaxHealth() * 0.4f));
                Engine.Run(3);
                Assert.Equal(2, stage.Stage);
                Assert.True(stage.Invulnerable);
                // Stage 2 plays its own cue and a "super 2" cue right after the intro, with no
                // repeated intro.
                Assert.Equal(new[] { "intro mosskin", "stage 2 mosskin", "super 2 mosskin" }, BossCinema.Instance.Played);
                // The Mosskin roars as his stage opens, to the music of his frenzy.
                Assert.True(boss.transform.Find("MosskinBody").GetComponent<Animator>().GetBool("Roar"));
                Assert.Equal("MP_Mosskin_Frenzy", MusicMan.instance.m_currentMusic?.m_name);
                float health = boss.GetHealth();
                boss.Damage(Blow(100f));
                // While the set piece guards the boss, a 100-point blow changes nothing.
                Assert.Equal(health, boss.GetHealth());
                Engine.RunSeconds(4.1f);
                Assert.False(stage.Invulnerable);
                // Once the 4 s guard ends, the static Guarded counter is back to 0 and the next
                // blow lands in full.
                Assert.Equal(0, BossStage.Guarded);
                boss.Damage(Blow(100f));
                Assert.Equal(health - 100f, boss.GetHealth());

                // With set pieces off, the third stage opens unguarded; its death scene plays.
                Set(BossDirector.SetPieces, false);
                // SetPieces is restored in finally, so a failure cannot leave the other boss tests
                // without their guard.
                try
                {
                    // Another 30 % leaves about 30 % of max less the 100 already taken, which
                    // opens stage 3. With set pieces off, stage 3 is not guarded.
                    boss.Damage(Blow(boss.GetMaxHealth() * 0.3f));
                    Engine.Run(3);
                    Assert.Equal(3, stage.Stage);
                    Assert.False(stage.Invulnerable);
                    // A blow equal to max health kills the boss whatever remains. The last cue
                    // played must be its death.
                    boss.Damage(Blow(boss.GetMaxHealth()));
                    Engine.Run(3);
                    Assert.Equal("death mosskin", BossCinema.Instance.Played[^1]);
                    Assert.Equal("The Mosskin has fallen.", LastMessage());
                }
                finally { Set(BossDirector.SetPieces, true); }
            }
        }

        [Fact]
        public void ASuperStrikeHitsThePlayerStandingOnItsRingAfterTheMarksAndBadCuesPlayNothing()
        {
            using (new Bosses())
            {
                Player me = Player.m_localPlayer;
                Humanoid boss = Mosskin(10f);
                // The intro plays at this distance, so three frames let it pass before Played is
                // cleared.
                Engine.Run(3);
                BossCinema.Instance.Played.Clear();
                float before = me.GetHealth();
                boss.Damage(Blow(boss.GetMaxHealth() * 0.4f));
                Engine.Run(2);
                // The player stands 10 m out: on the stage-two ring (radius 10).
                Assert.Contains("super 2 mosskin", BossCinema.Instance.Played);
                // The super strike does not land at once: the player's health is unchanged right
                // after the stage opens, and 1.6 s later it is 60 lower.
                Assert.Equal(before, me.GetHealth());
                Engine.RunSeconds(1.6f);
                Assert.Equal(before - 60f, me.GetHealth());

                // A cue from another version, or for a boss nobody knows, plays nothing.
                int played = BossCinema.Instance.Played.Count;
                ZPackage old = new ZPackage();
                // The first int of a cue is its version. One past CueVersion must be ignored.
                old.Write(BossDirector.CueVersion + 1);
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, BossDirector.CueCall, old);
                // Begin builds a well-formed intro cue. The profile Id matches no known boss, so
                // it is ignored too.
                ZPackage unknown = BossDirector.Begin(BossDirector.CueIntro, ZDOID.None, new BossProfile { Id = "nobody" }, Vector3.zero);
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, BossDirector.CueCall, unknown);
                Engine.Run(3);
                // Neither cue adds to Played.
                Assert.Equal(played, BossCinema.Instance.Played.Count);
            }
        }

        [Fact]
        public void TheMosskinStandsInHisOwnBodyAtHisSizeAndSmashesWhenHeAttacks()
        {
            using (new Bosses())
            {
                Humanoid boss = Mosskin();
                Assert.Equal("The Mosskin", Localization.instance.Localize(boss.m_name));
                // The boss is scaled to 1.3 on x, checked to three decimal places.
                Assert.Equal(1.3f, boss.transform.localScale.x, 3);
                // The troll's own parts are hidden, his own drawn.
                Assert.True(boss.transform.Find("Visual/Body").GetComponent<Renderer>().forceRenderingOff || !boss.transform.Find("Visual/Body").GetComponent<Renderer>().enabled);
                Assert.False(boss.transform.Find("MosskinBody/MosskinOn_Moss").GetComponent<Renderer>().forceRenderingOff);
                // In this setup the body has no skinned mesh, so these two log lines are expected:
                // the skeleton cannot be borrowed and the boss uses its own rig and clips.
                Assert.Contains(game.Logs, l => l.Contains("Mosskin could not borrow the creature's skeleton (his body has no skinned mesh)"));
                Assert.Contains(game.Logs, l => l.Contains("Mosskin falls back to its own rig and clips."));

                Animator animator = boss.transform.Find("MosskinBody").GetComponent<Animator>();
                // Bare-handed his attack does not start, and he does not smash; with a weapon he does.
                Assert.False(boss.StartAttack(Player.m_localPlayer, false));
                Assert.False(animator.GetBool("Smash"));
                boss.GetInventory().AddItem("SwordIron", 1, 1, 0, 0L, "");
                ItemDrop.ItemData sword = boss.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_sword_iron");
                Assert.True(boss.EquipItem(sword));
                Assert.True(boss.StartAttack(Player.m_localPlayer, false));
                Assert.True(animator.GetBool("Smash"));

                // Walking: more than 0.45 m/s sets Moving, but not while a swing holds him (1.4 s).
                for (int i = 0; i < 10; i++) { boss.transform.position += new Vector3(0.1f, 0f, 0f); Engine.Run(1); }
                Assert.False(animator.GetBool("Moving"));
                Engine.RunSeconds(1.5f);
                // After 1.5 s, past the hold, twenty more steps set Moving.
                for (int i = 0; i < 20; i++) { boss.transform.position += new Vector3(0.1f, 0f, 0f); Engine.Run(1); }
                Assert.True(animator.GetBool("Moving"));

                // Fallen, his ragdoll wears his body and the troll's parts on it are hidden.
                GameObject corpse = new GameObject("Troll_ragdoll");
                GameObject part = new GameObject("Body");
                part.transform.SetParent(corpse.transform, false);
                ((Renderer)part.AddComponent<MeshRenderer>()).enabled = true;
                Ragdoll ragdoll = corpse.AddComponent<Ragdoll>();
                boss.OnRagdollCreated(ragdoll);
                Assert.NotNull(corpse.transform.Find("MosskinBody"));
                Assert.True(part.GetComponent<Renderer>().forceRenderingOff);
                UnityEngine.Object.Destroy(corpse);
            }
        }

        [Fact]
        public void ACoinsLineFromTheServerPaysIntoTheBagOrAtTheFeetWhenItIsFull()
        {
            try
            {
                QuickHost();
                Engine.Run(3);
                Player me = Player.m_localPlayer;
                Inventory bag = me.GetInventory();
                // The coins message is sent to the host's own UID under the village-news key
                // settlement_share. The payment (50) and the shown message both follow from this
                // one call.
                VillageLife.TellPeer(ZNet.GetUID(), VillageLife.Coins, "settlement_share", 50, "@v", "50");
                Assert.Equal("Your side took the village: your share is 50 coins.", LastMessage());
                Assert.Equal(50, Count("Coins"));

                // A key outside the village news shows and pays nothing.
                int shown = MessageHud.instance.m_shown.Count;
                // shipkit_title is not a village-news key. Neither the message count nor the coin
                // count may change.
                VillageLife.TellPeer(ZNet.GetUID(), VillageLife.Coins, "shipkit_title", 50);
                Assert.Equal(shown, MessageHud.instance.m_shown.Count);
                Assert.Equal(50, Count("Coins"));

                // A full bag: the coins lie at the player's feet.
                bag.RemoveItem("$item_coins", 50);
                while (bag.GetEmptySlots() > 0) bag.AddItem("Stone", 50, 1, 0, 0L, "");
                VillageLife.TellPeer(ZNet.GetUID(), VillageLife.Coins, "settlement_share", 2000, "@v", "2000");
                Engine.Run(2);
                // Single requires exactly one coin drop within 2 m of the player, holding the
                // whole 2000 in one stack.
                ItemDrop dropped = UnityEngine.Object.FindObjectsOfType<ItemDrop>()
                    .Single(d => d.m_itemData.m_shared.m_name == "$item_coins" && Vector3.Distance(d.transform.position, me.transform.position) < 2f);
                Assert.Equal(2000, dropped.m_itemData.m_stack);
            }
            finally { GameStart.Stop(); }
        }

        [Fact]
        public void AVillagerGoesByItsRoleAndVillageAndTellsItsHistoryATaleAndTheWayOn()
        {
            Set(Village.Enabled, true);
            Set(VillageTalk.Enabled, true);
            try
            {
                Host();
                // There is exactly one MP_VillageStart; the plain village used is the MP_Village
                // nearest to it on the XZ plane.
                Vector3 start = ZoneSystem.instance.m_locationInstances.Values.Single(i => i.m_location.m_prefabName == "MP_VillageStart").m_position;
                Vector3 plain = ZoneSystem.instance.m_locationInstances.Values.Where(i => i.m_location.m_prefabName == "MP_Village")
                    .OrderBy(i => Utils.DistanceXZ(i.m_position, start)).First().m_position;
                // Both villages are walked to (so they stand), and found by the host's scan.
                Player.m_localPlayer.transform.position = plain;
                Engine.Run(3);
                Player.m_localPlayer.transform.position = start + new Vector3(4f, 0f, 0f);
                Engine.Run(3);
                // Both villages are visited first so they are standing. Then the list command runs
                // and AskSoon brings the next scan forward. RunUntil gives up after its limit of
                // 20 if either village is still unknown within 5 m.
                global::Console.instance.TryRunCommand("villages list");
                VillageLife.AskSoon();
                Assert.True(Engine.RunUntil(() => VillageLife.KnownNear(start, 5f) != null && VillageLife.KnownNear(plain, 5f) != null, 20), "the villages were not listed");

                GameObject villager = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("MP_Villager"), start + new Vector3(3f, 0f, 0f), Quaternion.identity);
                Engine.Run(2);
                VillageTalk.Folk folk = villager.GetComponent<VillageTalk.Folk>();
                ZDOID id = villager.GetComponent<ZNetView>().GetZDO().m_uid;
                // RoleFor maps the villager's ZDO id to an index into these six roles. The hover
                // name is that role plus " of the village".
                string role = new[] { "Elder", "Smith", "Farmer", "Guard", "Child", "Traveller" }[VillageLore.RoleFor(id.ID)];
                Assert.Equal(role + " of the village", folk.GetHoverName());

                // The first village's history is drawn from its spot; only its name is the plain one.
                Assert.True(folk.Interact(Player.m_localPlayer, false, false));
                VillageLore.Chronicle lore = VillageLore.Of(start);
                Assert.Contains(lore.FounderB, LastMessage());
                Assert.Contains(lore.FounderA, LastMessage());
                Assert.Contains(lore.LegendWho + " of the village", LastMessage());
                Assert.True(folk.Interact(Player.m_localPlayer, false, false));
                Assert.Contains(lore.LegendWho, LastMessage());
                Assert.True(folk.Interact(Player.m_localPlayer, false, false));
                Assert.Equal(VillageLore.NameOf(plain, false) + " lies " + VillageLore.Direction(villager.transform.position, plain) + ", "
                    + VillageLore.Distance(villager.transform.position, plain) + ".", LastMessage());
                // The way line has a fixed form: a capitalised name with one of the listed
                // endings, one of eight compass directions, and one of four distance bands.
                Assert.Matches("^[A-Z][a-z]+(vik|heim|stad|by|dal|nes|fjord|holt|vollr|hof|tun|berg) lies to the (north|south|east|west|north-east|north-west|south-east|south-west), (close by|a short walk away|a long day's walk away|far away)\\.$", LastMessage());

                // The same spot always tells the same story; with the talk off, the villager says nothing.
                VillageLore.Reset();
                Assert.Equal(lore.Name, VillageLore.Of(start).Name);
                Set(VillageTalk.Enabled, false);
                // With the talk off, Interact returns false and the hover text is empty.
                Assert.False(folk.Interact(Player.m_localPlayer, false, false));
                Assert.Equal("", folk.GetHoverText());
            }
            finally
            {
                GameStart.Stop();
                Set(Village.Enabled, false);
                Set(VillageTalk.Enabled, false);
            }
        }

        [Fact]
        public void TheMosskinsFightMusicPlaysWhileThePlayerIsWithinSixtyMetresOfHim()
        {
            using (new Bosses())
            {
                Humanoid boss = Mosskin(90f);
                // At 90 m, 1.6 s passes with no music. At 30 m the fight music plays, fitting the
                // sixty-metre range in the test name.
                Engine.RunSeconds(1.6f);
                Assert.Null(MusicMan.instance.m_currentMusic);

                boss.transform.position = Player.m_localPlayer.transform.position + new Vector3(30f, 0f, 0f);
                Engine.RunSeconds(1.6f);
                Assert.Equal("MP_Mosskin_Fight", MusicMan.instance.m_currentMusic?.m_name);
                MusicMan.NamedMusic fight = MusicMan.instance.m_currentMusic;
                // The fight track loops, always fades out, and fades in over 2 s. It has a single
                // clip.
                Assert.True(fight.m_loop && fight.m_alwaysFadeout && fight.m_fadeInTime == 2f);
                Assert.Equal("mosskin_fight", fight.m_clips.Single().name);
                // The frenzy track, played when stage 2 opens, is already listed in the music
                // manager alongside the fight track.
                Assert.Contains(MusicMan.instance.m_music, m => m.m_name == "MP_Mosskin_Frenzy");
                Assert.Contains(game.Logs, l => l.Contains("Mosskin brought 2 piece(s) of his own music."));

                // With his music turned off, another Mosskin plays none in the next world.
                GameStart.Stop();
                Set(MosskinMusic.Enabled, false);
                try
                {
                    QuickHost();
                    Engine.Run(3);
                    Mosskin(20f);
                    Engine.RunSeconds(1.6f);
                    // With MosskinMusic off before this world starts, a Mosskin 20 m away, inside
                    // the range, plays nothing.
                    Assert.Null(MusicMan.instance.m_currentMusic);
                }
                finally { Set(MosskinMusic.Enabled, true); }
            }
        }

        [Fact]
        public void TheTestPilotsTreatySuitePassesAndAfterARestartItsCheckFindsTheTreatiesKept()
        {
            Set(Factions.Enabled, true);
            Set(FactionBook.More, true);
            Set(Diplomacy.Enabled, true);
            // Both runs use the same world name, so the check run loads what the first run saved.
            string world = "PilotTreaties";
            // Fly starts a host, waits for the player, runs the pilot command, and waits until
            // TestPilot.Instance goes null, which marks the end of the suite. It returns the last
            // log line with the diplomacy prefix, which both suites write.
            string Fly(string suite)
            {
                GameStart.Start(GameStart.Role.Host, Game.FreePort(), "Tester", world);
                Assert.True(Engine.RunUntil(() => Player.m_localPlayer != null, 20));
                global::Console.instance.TryRunCommand("pilot " + suite);
                Assert.True(Engine.RunUntil(() => TestPilot.Instance == null, 120, 0));
                return game.Logs.Last(l => l.Contains("Test pilot diplomacy, "));
            }
            try
            {
                // Each "a -> b" pair is a value before and after the suite: gifts left 2 → 0, buy
                // scale 1 → 0.85, wolves no longer enemies, and kill standing 15 → −10.
                string treaties = Fly("diplomacy");
                Assert.Contains("tribute limit, trade, pact, betrayal: passed", treaties);
                Assert.Contains("gifts_left=2 -> 0", treaties);
                Assert.Contains("buy_scale=1 -> 0.85", treaties);
                Assert.Contains("wolf_enemy=True -> False", treaties);
                Assert.Contains("kill_standing=15 -> -10", treaties);

                // Stopping between the two flights is the restart that the check suite verifies.
                GameStart.Stop();
                string check = Fly("diplocheck");
                Assert.Contains("treaties survive a restart: passed", check);
            }
            finally
            {
                GameStart.Stop();
                Set(Factions.Enabled, false);
                Set(FactionBook.More, false);
                Set(Diplomacy.Enabled, false);
            }
        }
    }
}
