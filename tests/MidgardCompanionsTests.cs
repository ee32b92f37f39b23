/*
 * Runs the companion features end to end on a live host. Each test starts a host under a given
 * player name, advances the game a set number of updates, and calls a companion by tapping hotbar
 * key 1 with a horn in the first slot. It then reads the outcome from the companion's ZDO, its AI,
 * inventories, hover text, on-screen messages or the captured game log. Barracks orders go through
 * the companion's RPC, and pieces are placed with a hammer kept in hotbar slot 2. Dispose puts
 * every changed setting back to its default and stops the game after each test, so no test depends
 * on another's leftovers.
 */
using System.Linq;
using BepInEx.Configuration;
using MidgardPlus;
using MidgardPlus.Content;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>MidgardPlus companions, run from its start as the host loads it: a host with a local player blows a horn.</summary>
    [Collection("game")]
    public partial class MidgardCompanionsTests : System.IDisposable
    {
        /// <summary>
        /// The shared "game" collection fixture; tests read its captured Logs and ask it for a free
        /// port.
        /// </summary>
        private readonly Game game;
        /// <summary>
        /// xUnit passes in the fixture of the "game" collection named on the class.
        /// </summary>
        public MidgardCompanionsTests(Game game) { this.game = game; }

        /// <summary>The settings these tests change go back to their defaults after each one.</summary>
        public void Dispose()
        {
            // Each entry is set back to its DefaultValue through BoxedValue, whatever its type.
            // MountWhistleKey and TameWindow.Key are listed as ConfigEntries themselves, the rest
            // through their Entry. Settings missing from this list are restored in their own
            // tests.
            foreach (ConfigEntryBase entry in new ConfigEntryBase[]
            {
                Plugin.CompanionsEnabled.Entry, Plugin.CompanionRecallDistance.Entry, Plugin.CompanionRetreatHealth.Entry, Plugin.GuardRadius.Entry,
                Plugin.GuardLeash.Entry, Plugin.HealerCompanion.Entry, Plugin.HealerHealAmount.Entry, Plugin.HealerHealSeconds.Entry,
                Plugin.SmallerCrouchBody.Entry, Plugin.CrouchHeight.Entry, Plugin.GathererChestRange.Entry, Plugin.GathererReach.Entry,
                Plugin.CompanionJobs.Entry, Plugin.CompanionCombatLog.Entry, Plugin.MountsEnabled.Entry, Plugin.MountWhistleKey,
                CompanionLevels.Enabled.Entry, CompanionUnstuck.Setting.Entry, CompanionGear.Setting.Entry,
                TameSkills.Enabled.Entry, TameWindow.Key, MountSize.Setting.Entry, MountSize.Growth.Entry, MountsBySize.Setting.Entry, MountsBySize.MinSize.Entry,
            })
                entry.BoxedValue = entry.DefaultValue;
            // Stopping here ends the game even for a test that throws before reaching its own
            // GameStart.Stop.
            GameStart.Stop();
        }

        private static Player StartHost(string name)
        {
            // The given name becomes the local player's name, which a companion later stores as
            // its owner and which follow orders use.
            GameStart.Start(GameStart.Role.Host, Game.FreePort(), name);
            // A few updates let the host finish starting before its settings are changed.
            Engine.Run(3);
            // Every test starts with companions on and a recall distance of 30 m. Tests that need
            // something else change it after StartHost returns.
            Plugin.CompanionsEnabled.Entry.Value = true;
            Plugin.CompanionRecallDistance.Entry.Value = 30f;
            Engine.Run(2);
            // The host's own local player, the one that blows the horns and builds.
            return Player.m_localPlayer;
        }

        /// <summary>Blows the horn from hotbar slot 1 and returns the companion that came.</summary>
        private static CompanionBehaviour Blow(Player player, string horn = "MP_CompanionHorn")
        {
            // A horn is added only to an empty first slot, so a later Blow reuses whatever is
            // already there and ignores a different horn argument.
            if (player.GetInventory().GetItemAt(0, 0) == null)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(horn);
                Assert.NotNull(prefab);
                // A clone of the prefab's item data, so the prefab's own data is not what goes
                // into the player's inventory; m_dropPrefab ties the copy back to its prefab.
                ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = prefab;
                Assert.True(player.GetInventory().AddItem(item, new Vector2i(0, 0)));
            }
            // Snapshot of the companions before the horn, so the new one can be told apart.
            CompanionBehaviour[] before = Object.FindObjectsOfType<CompanionBehaviour>();
            Input.Tap(KeyCode.Alpha1);
            Engine.Run(2);
            // The first companion that was not in the snapshot, or null when none came, as the
            // test with companions turned off expects.
            return Object.FindObjectsOfType<CompanionBehaviour>().FirstOrDefault(c => !before.Contains(c));
        }

        private static Character Spawn(string prefab, Vector3 at)
        {
            // Spawns the named prefab from ZNetScene at the given spot, facing the default way.
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            return go.GetComponent<Character>();
        }

        /// <summary>
        /// Horizontal distance only, so a difference in ground height between the two does not
        /// count.
        /// </summary>
        private static float Flat(Component a, Component b) => Utils.DistanceXZ(a.transform.position, b.transform.position);

        private static void Order(CompanionBehaviour companion, Ui.Barracks.Kind kind, string arg, Vector3 at)
        {
            // Sends an order as the barracks would: the kind as an int, a string argument and a
            // position. Tests then read its effect from the ZDO, AI and transform.
            companion.View.InvokeRPC("MP_CompanionOrder", (int)kind, arg, at);
            // Two updates let the RPC be handled before the caller checks anything.
            Engine.Run(2);
        }

        [Fact]
        public void HornCallsAnOwnedCompanionThatFollowsAtAnEasyPaceAndSaysSo()
        {
            Player player = StartHost("Hornblower");
            // With companions off, blowing the horn must call nothing and show the turned-off
            // message instead.
            Plugin.CompanionsEnabled.Entry.Value = false;
            Engine.Run(2);
            Assert.Null(Blow(player));
            Assert.Contains(MessageHud.instance.m_shown, m => m.text == "Companions are turned off in this world.");

            Plugin.CompanionsEnabled.Entry.Value = true;
            Engine.Run(2);
            CompanionBehaviour companion = Blow(player);
            Assert.NotNull(companion);
            Character body = companion.Body;
            Assert.Equal("MidgardPlusCompanion", body.m_group);
            Assert.True(body.IsTamed());
            Assert.NotNull(body.GetComponent<Container>());
            // The horn is still in slot 1 after blowing, so it is not used up.
            Assert.NotNull(player.GetInventory().GetItemAt(0, 0));
            ZDO zdo = companion.Zdo;
            Assert.Equal("Hornblower", zdo.GetString("MP_Owner", ""));
            Assert.Equal(player.GetPlayerID(), zdo.GetLong("MP_OwnerId", 0L));
            // The default horn calls a Warrior.
            Assert.Equal((int)Role.Warrior, zdo.GetInt("MP_CompanionRole", -1));
            // It arrives within 3 m of the player.
            Assert.True(Flat(body, player) < 3f);

            // The player walks 10 m off: it follows and stops short of him, running no further.
            player.transform.position += new Vector3(10f, 0f, 0f);
            Engine.Run(300);
            float gap = Flat(body, player);
            // The lower bound of 1 m shows it stops short of the player, and the upper bound of
            // 3.9 m shows it caught up.
            Assert.InRange(gap, 1f, 3.9f);
            Assert.Equal(CompanionBehaviour.FollowingTask, zdo.GetString(CompanionBehaviour.TaskKey, ""));
            Assert.True(companion.InCharge);
            // A persistent ZDO is kept with the world; the death test checks that this flag is
            // cleared.
            Assert.True(zdo.Persistent);
            GameStart.Stop();
        }

        [Fact]
        public void RecallBringsAFarOrBuriedCompanionToItsLeaderUnlessTurnedOff()
        {
            Player player = StartHost("Recaller");
            CompanionBehaviour companion = Blow(player);
            Character body = companion.Body;

            // Far: more than max(2x30, 80) m away, it is moved beside him at once.
            Plugin.CompanionRecallDistance.Entry.Value = 0f;
            Engine.Run(2);
            // 120 m is beyond the far limit of max(2 × 30, 80) = 80 m, so a working recall moves
            // it.
            body.transform.position = player.transform.position + new Vector3(0f, 0f, 120f);
            Engine.Run(50);
            Assert.True(Flat(body, player) > 100f, "a recall distance of 0 turns the recall off");

            // Back at 30 m the limit is max(60, 80) = 80 m again, so the 120 m companion is
            // brought within 4 m.
            Plugin.CompanionRecallDistance.Entry.Value = 30f;
            Engine.Run(50);
            Assert.True(Flat(body, player) < 4f);

            // Buried: 3 m under the ground 20 m away while he stands on it.
            Vector3 away = player.transform.position + new Vector3(20f, 0f, 0f);
            float ground = ZoneSystem.instance.GetGroundHeight(away);
            // The player is set on the ground at his own spot so that he stands on it.
            player.transform.position = new Vector3(player.transform.position.x, ZoneSystem.instance.GetGroundHeight(player.transform.position), player.transform.position.z);
            // 3 m under the ground 20 m off is well inside the 80 m far limit, so only the buried
            // check can bring it back.
            body.transform.position = new Vector3(away.x, ground - 3f, away.z);
            Engine.Run(50);
            Assert.True(Flat(body, player) < 4f);
            Assert.Contains(game.Logs, l => l.Contains("was stuck in the ground") && l.Contains("brought to your side"));
            GameStart.Stop();
        }

        [Fact]
        public void OwnersStrikeCallsHisCompanionsInWithinTheirAlertRange()
        {
            Player player = StartHost("Striker");
            CompanionBehaviour companion = Blow(player);
            MonsterAI ai = companion.Body.GetComponent<MonsterAI>();
            // The near Greyling is 12 m away and the far one 45 m away.
            Character near = Spawn("Greyling", player.transform.position + new Vector3(0f, 0f, 12f));
            Character far = Spawn("Greyling", player.transform.position + new Vector3(0f, 0f, 45f));
            Engine.Run(2);

            HitData farHit = new HitData();
            farHit.m_damage.m_slash = 1f;
            farHit.SetAttacker(player);
            // The owner's hit on the far one must not pull the companion in, since that one lies
            // outside its alert range.
            far.Damage(farHit);
            Engine.Run(3);
            Assert.Null(ai.GetTargetCreature());

            HitData hit = new HitData();
            hit.m_damage.m_slash = 1f;
            hit.SetAttacker(player);
            near.Damage(hit);
            // 30 updates give the companion time to take the struck near Greyling as its target.
            Engine.Run(30);
            Assert.Same(near, ai.GetTargetCreature());
            Assert.True(ai.IsAlerted());
            // The task text in the ZDO names the fight.
            Assert.Contains("fighting", companion.Zdo.GetString(CompanionBehaviour.TaskKey, ""));

            // The companion never takes a tame or another companion as its target.
            Assert.False(CompanionFight.Assist(companion.Body, ai, companion.Body, "test"));
            GameStart.Stop();
        }

        [Fact]
        public void BarracksOrdersFromTheServerSetHomeNameRoleFollowAndDismissal()
        {
            Player player = StartHost("Commander");
            CompanionBehaviour companion = Blow(player);
            Character body = companion.Body;
            ZDO zdo = companion.Zdo;

            // Stay: it stops following and keeps the spot it stands on as home.
            Order(companion, Ui.Barracks.Kind.BarracksSpot, "", Vector3.zero);
            Assert.Null(body.GetComponent<MonsterAI>().GetFollowTarget());
            // The default "x" tells an empty stored follow name apart from a missing key.
            Assert.Equal("", zdo.GetString(ZDOVars.s_follow, "x"));
            // The home position is written some updates later, so the test waits 30 before reading
            // it.
            Engine.Run(30);
            Vector3 home = zdo.GetVec3(CompanionBehaviour.HomeKey, Vector3.zero);
            Assert.True(Vector3.Distance(home, body.transform.position) < 1f);
            // A warrior with a home and no one to follow guards it.
            Assert.Equal("guarding", zdo.GetString(CompanionBehaviour.TaskKey, ""));

            Order(companion, Ui.Barracks.Kind.Rename, "Sigrun", Vector3.zero);
            Assert.Equal("Sigrun", zdo.GetString(CompanionBehaviour.NameKey, ""));
            Assert.Equal("Sigrun", body.m_name);

            Order(companion, Ui.Barracks.Kind.Role, "1", Vector3.zero);
            Assert.Equal((int)Role.Gatherer, zdo.GetInt("MP_CompanionRole", -1));
            // "9" is not taken as a role, so the stored role stays Gatherer.
            Order(companion, Ui.Barracks.Kind.Role, "9", Vector3.zero);
            Assert.Equal((int)Role.Gatherer, zdo.GetInt("MP_CompanionRole", -1));

            // Called back to the barracks: it is put 2 m before it, the way it faces, and holds that spot.
            Vector3 barracks = player.transform.position + new Vector3(10f, 0f, 10f);
            // The argument "90" is the barracks' facing in degrees. A yaw of 90 turns forward to
            // +x, so the post is the barracks plus (2, 0, 0).
            Order(companion, Ui.Barracks.Kind.Recall, "90", barracks);
            Vector3 post = barracks + new Vector3(2f, 0f, 0f);
            Assert.True(Vector3.Distance(body.transform.position, post) < 0.01f);
            Assert.True(Vector3.Distance(zdo.GetVec3(CompanionBehaviour.HomeKey, Vector3.zero), post) < 0.01f);

            // Follow him again: home is forgotten.
            Order(companion, Ui.Barracks.Kind.Follow, "Commander", body.transform.position);
            Assert.Same(player.gameObject, body.GetComponent<MonsterAI>().GetFollowTarget());
            // The default Vector3.one shows home was stored as zero rather than left unset.
            Assert.Equal(Vector3.zero, zdo.GetVec3(CompanionBehaviour.HomeKey, Vector3.one));

            // Dismissed: it drops what its bag held and leaves.
            ItemDrop.ItemData wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.Clone();
            // m_dropPrefab is set so the cloned wood can be dropped as its own prefab when the bag
            // empties.
            wood.m_dropPrefab = ObjectDB.instance.GetItemPrefab("Wood");
            wood.m_stack = 5;
            body.GetComponent<Container>().GetInventory().AddItem(wood);
            Vector3 at = body.transform.position;
            Order(companion, Ui.Barracks.Kind.Dismiss, "", Vector3.zero);
            Engine.Run(30);
            // A destroyed Unity object compares equal to null, so this shows the body is gone.
            Assert.True(body == null);
            // The 5 wood must lie within 2 m of where the companion stood.
            Assert.Contains(Object.FindObjectsOfType<ItemDrop>(), d => d.m_itemData.m_shared.m_name == "$item_wood" && d.m_itemData.m_stack == 5 && Vector3.Distance(d.transform.position, at) < 2f);
            GameStart.Stop();
        }

        [Fact]
        public void WorkEarnsExperienceAndLevelsGiveHealth()
        {
            Player player = StartHost("Trainer");
            CompanionBehaviour companion = Blow(player);
            Character body = companion.Body;
            float baseHealth = body.GetMaxHealth();

            // Levels off: nothing is earned.
            CompanionLevels.Earn(body, 50f);
            Engine.Run(3);
            Assert.Equal(0, companion.Zdo.GetInt(CompanionLevels.LevelKey, 0));

            ((ConfigEntry<bool>)CompanionLevels.Enabled.Entry).Value = true;
            Engine.Run(2);
            // 25 experience gives level 1 with 5 left over, so level 1 costs 20 at the default max
            // level and multiplier; the failure message prints those values.
            CompanionLevels.Earn(body, 25f);
            Engine.Run(3);
            Assert.Equal(1, companion.Zdo.GetInt(CompanionLevels.LevelKey, 0));
            Assert.True(System.Math.Abs(companion.Zdo.GetFloat(CompanionLevels.XpKey, 0f) - 5f) < 0.01f, "xp " + companion.Zdo.GetFloat(CompanionLevels.XpKey, 0f) + " max " + CompanionLevels.MaxLevel.Value + " mult " + CompanionLevels.XpMultiplier.Value);
            // Level 1 adds 5 % to the body's max health, compared to 2 decimal places.
            Assert.Equal(baseHealth * 1.05f, body.GetMaxHealth(), 2);
            Assert.Contains(game.Logs, l => l.Contains("reached level 1"));
            // Turned back off here as well as in Dispose.
            CompanionLevels.Enabled.Entry.Value = false;
            GameStart.Stop();
        }

        private static ItemDrop.ItemData Stack(string name, int amount)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            // A clone of the prefab's item data with the stack size set, linked back to its prefab
            // like the horn in Blow.
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = amount;
            return item;
        }

        /// <summary>Equips the hammer from hotbar slot 2, places the named piece in front, and puts the hammer away.</summary>
        private static T Build<T>(Player player, string piece) where T : Component
        {
            // A hammer goes into slot 2 only if that slot is empty.
            if (player.GetInventory().GetItemAt(1, 0) == null) Assert.True(player.GetInventory().AddItem(Stack("Hammer", 1), new Vector2i(1, 0)));
            // Key 2 equips the hammer so that its piece table is the build tool.
            Input.Tap(KeyCode.Alpha2);
            Engine.Run(2);
            PieceTable table = player.GetBuildTool();
            Assert.NotNull(table);
            // The piece is picked by its prefab name in the hammer's table.
            player.SetSelectedPiece(table.m_pieces.FindIndex(p => p.name == piece));
            T[] before = Object.FindObjectsOfType<T>();
            // A left click places the selected piece where the player aims.
            Input.Tap(KeyCode.Mouse0);
            Engine.Run(2);
            // Tapping key 2 again puts the hammer away, so later taps and hovers are not taken by
            // build mode.
            Input.Tap(KeyCode.Alpha2);
            Engine.Run(2);
            // Single fails the test unless exactly one new component of the type appeared.
            return Object.FindObjectsOfType<T>().Single(t => !before.Contains(t));
        }

        [Fact]
        public void GardenSignFromTheHammerGivesAndEndsAGardenersJobAndTheBoardTellsOfIt()
        {
            Player player = StartHost("Steward");
            Plugin.CompanionJobs.Entry.Value = true;
            Engine.Run(3);
            // The hammer's piece table is read from the prefab, so the checks do not need a hammer
            // in hand.
            PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Piece signPiece = hammer.m_pieces.Single(p => p.name == "MP_GardenSign").GetComponent<Piece>();
            Piece boardPiece = hammer.m_pieces.Single(p => p.name == "MP_HouseholdBoard").GetComponent<Piece>();
            Assert.True(signPiece.m_enabled && boardPiece.m_enabled);
            // The garden sign carries its own GardenSign component and not the game's Sign.
            Assert.Null(signPiece.GetComponent<Sign>());
            Assert.NotNull(signPiece.GetComponent<GardenSign>());
            Assert.Equal(4, signPiece.m_resources.Single().m_amount);
            Assert.Equal(8, boardPiece.m_resources.Single().m_amount);
            // The board is built at 1.5 times scale.
            Assert.Equal(1.5f, boardPiece.transform.localScale.x, 3);

            // A changed setting takes the pieces out of the hammer and puts them back.
            Plugin.CompanionJobs.Entry.Value = false;
            Engine.Run(3);
            Assert.False(signPiece.m_enabled);
            Plugin.CompanionJobs.Entry.Value = true;
            Engine.Run(3);
            Assert.True(signPiece.m_enabled);

            CompanionBehaviour companion = Blow(player);
            player.GetInventory().AddItem(Stack("Wood", 20));
            // Facing 90 degrees puts the board off to the side. The sign is built last, straight
            // ahead, so it is what the player hovers.
            player.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            HouseholdBoard board = Build<HouseholdBoard>(player, "MP_HouseholdBoard");
            player.transform.rotation = Quaternion.identity;
            GardenSign sign = Build<GardenSign>(player, "MP_GardenSign");
            // 20 wood less 8 for the board and 4 for the sign leaves 8.
            Assert.Equal(8, player.GetInventory().CountItems("$item_wood"));
            Engine.Run(2);
            Assert.Same(sign.gameObject, player.GetHoverObject());
            Assert.Contains("to tend this garden", sign.GetHoverText());

            // Use on the sign while it follows: it takes the garden.
            Input.Tap(KeyCode.E);
            Engine.Run(3);
            ZDO zdo = companion.Zdo;
            Assert.Equal((int)JobKind.Gardener, zdo.GetInt("MP_Job", 0));
            Assert.True(Vector3.Distance(sign.transform.position, zdo.GetVec3("MP_JobAt", Vector3.zero)) < 0.01f);
            Assert.Equal("", zdo.GetString(ZDOVars.s_follow, "x"));
            Assert.Null(companion.Body.GetComponent<MonsterAI>().GetFollowTarget());
            Assert.Contains(MessageHud.instance.m_shown, m => m.text.EndsWith("tends this garden now."));
            Assert.Contains("tends this garden.", sign.GetHoverText());
            Assert.Contains("Call ", sign.GetHoverText());
            // A few updates let the board pick up the new job before its hover text is read.
            Engine.Run(6);
            string text = board.GetHoverText();
            Assert.Contains(companion.Body.m_name, text);
            Assert.Contains("gardener at the", text);
            Assert.Contains("took the garden", text);

            // With none following him, use sends his gardener back to following.
            Input.Tap(KeyCode.E);
            Engine.Run(3);
            // A job of 0 means none.
            Assert.Equal(0, zdo.GetInt("MP_Job", -1));
            Assert.Equal("Steward", zdo.GetString(ZDOVars.s_follow, ""));
            Assert.Same(player.gameObject, companion.Body.GetComponent<MonsterAI>().GetFollowTarget());
            Assert.Contains(MessageHud.instance.m_shown, m => m.text.EndsWith("follows you again."));
            Plugin.CompanionJobs.Entry.Value = false;
            GameStart.Stop();
        }

        [Fact]
        public void BuilderMendsWornPiecesInItsRange()
        {
            Player player = StartHost("Mason");
            CompanionBehaviour builder = Blow(player, "MP_BuilderHorn");
            Assert.Equal((int)Role.Builder, builder.Zdo.GetInt("MP_CompanionRole", -1));
            player.GetInventory().AddItem(Stack("Wood", 10));
            player.GetInventory().AddItem(Stack("Hammer", 1), new Vector2i(1, 0));
            WearNTear chest = Build<WearNTear>(player, "piece_chest_wood");
            // 80 damage on the wood chest's 200 health leaves 120.
            chest.ApplyDamage(80f);
            Assert.Equal(120f, chest.GetHealth());
            // 150 updates are enough for the builder to mend it back to the full 200.
            Engine.Run(150);
            Assert.Equal(200f, chest.GetHealth());
            GameStart.Stop();
        }

        [Fact]
        public void DeathDropsTheBagAndLetsTheCompanionGo()
        {
            Player player = StartHost("Mourner");
            CompanionBehaviour companion = Blow(player);
            Character body = companion.Body;
            ZDO zdo = companion.Zdo;
            body.GetComponent<Container>().GetInventory().AddItem(Stack("Resin", 7));
            Vector3 at = body.transform.position;
            HitData hit = new HitData();
            hit.m_damage.m_blunt = 1000f;
            body.Damage(hit);
            Engine.Run(5);
            Assert.True(body == null);
            // The ZDO is no longer persistent, so the fallen companion is not kept with the world.
            Assert.False(zdo.Persistent);
            // The 7 resin must lie within 2 m of where it fell.
            Assert.Contains(Object.FindObjectsOfType<ItemDrop>(), d => d.m_itemData.m_shared.m_name == "$item_resin" && d.m_itemData.m_stack == 7 && Vector3.Distance(d.transform.position, at) < 2f);
            GameStart.Stop();
        }

        [Fact]
        public void AWeaponInItsBagGoesInHandIsKeptInItsZdoAndDropsWithItAndItEatsFromItsBag()
        {
            Player player = StartHost("Outfitter");
            CompanionBehaviour companion = Blow(player);
            Humanoid hands = (Humanoid)companion.Body;
            Inventory bag = hands.GetComponent<Container>().GetInventory();
            bag.AddItem(Stack("SwordIron", 1));
            // With gear off, the sword stays in the bag after 250 updates.
            Engine.Run(250);
            Assert.Equal(1, bag.CountItems("$item_sword_iron"));

            // BoxedValue sets the entry without casting it to its type.
            CompanionGear.Setting.Entry.BoxedValue = true;
            Engine.Run(250);
            Assert.Equal(0, bag.CountItems("$item_sword_iron"));
            Assert.Equal("$item_sword_iron", hands.GetCurrentWeapon()?.m_shared.m_name);
            // The worn sword is stored in the ZDO by its prefab name.
            Assert.StartsWith("SwordIron:1:", companion.Zdo.GetString("MP_Worn", ""));

            // Its bag feeds it, the best food first.
            bag.AddItem(Stack("Raspberry", 1));
            bag.AddItem(Stack("Blueberries", 1));
            Engine.Run(250);
            Assert.Equal(0, bag.CountItems("$item_blueberries"));
            // The fed record starts with the eaten item's name followed by a "|".
            Assert.StartsWith("$item_blueberries|", companion.Zdo.GetString(CompanionFeeder.FedKey, ""));

            Vector3 at = hands.transform.position;
            HitData hit = new HitData();
            hit.m_damage.m_blunt = 1000f;
            hands.Damage(hit);
            Engine.Run(5);
            // A worn sword is dropped where the companion fell, unlike the kept gear in the
            // KeepGear test.
            Assert.Contains(Object.FindObjectsOfType<ItemDrop>(), d => d.m_itemData.m_shared.m_name == "$item_sword_iron" && Vector3.Distance(d.transform.position, at) < 2f);
            GameStart.Stop();
        }

        [Fact]
        public void CrouchingShrinksTheBodyAndStandingWaitsForHeadroom()
        {
            Player player = StartHost("Sneak");
            // The player is lifted to 40 m.
            player.transform.position = new Vector3(0f, 40f, 0f);
            CapsuleCollider body = player.GetCollider();
            Plugin.SmallerCrouchBody.Entry.Value = true;
            // A crouch height of 0.5 halves the body: 1.85 × 0.5 = 0.925.
            Plugin.CrouchHeight.Entry.Value = 0.5f;
            Engine.Run(2);

            Input.Tap(KeyCode.LeftControl);
            Engine.Run(2);
            Assert.Equal(0.925f, body.height, 3);
            // The centre sits at half the height, 0.4625, so the capsule's bottom stays where it
            // was.
            Assert.Equal(0.4625f, body.center.y, 3);

            // A beam overhead: standing up is refused and the crouch is kept.
            GameObject beam = new GameObject("beam");
            beam.layer = LayerMask.NameToLayer("piece");
            beam.AddComponent<BoxCollider>();
            // The beam is 1.4 m up, inside the 1.85 m standing height, so standing would hit it.
            beam.transform.position = player.transform.position + new Vector3(0f, 1.4f, 0f);
            Input.Tap(KeyCode.LeftControl);
            Engine.Run(2);
            Assert.Equal(0.925f, body.height, 3);

            // The beam is destroyed, and two updates let it leave the scene before the next stand.
            Object.Destroy(beam);
            Engine.Run(2);
            Input.Tap(KeyCode.LeftControl);
            Engine.Run(2);
            Assert.Equal(1.85f, body.height, 3);
            Assert.Equal(0.925f, body.center.y, 3);

            // Off: the body keeps its full size while crouching.
            Plugin.SmallerCrouchBody.Entry.Value = false;
            Engine.Run(2);
            Input.Tap(KeyCode.LeftControl);
            Engine.Run(2);
            Assert.Equal(1.85f, body.height, 3);
            GameStart.Stop();
        }

        /// <summary>The host's creature AI picks what a creature goes for: set here as it would.</summary>
        private static void GoesFor(Character creature, Character target)
        {
            // Writes the private m_targetCreature field through Harmony's reflection, since the
            // test cannot wait for the creature's AI to choose on its own.
            HarmonyLib.Traverse.Create(creature.GetComponent<MonsterAI>()).Field("m_targetCreature").SetValue(target);
        }

        [Fact]
        public void WarriorTakesOnWhatGoesForItsLeaderButNeverATameAndLogsItsFight()
        {
            Player player = StartHost("Shieldlord");
            Plugin.CompanionCombatLog.Entry.Value = true;
            CompanionBehaviour companion = Blow(player);
            MonsterAI ai = companion.Body.GetComponent<MonsterAI>();

            Character tame = Spawn("Greyling", player.transform.position + new Vector3(6f, 0f, 0f));
            // The Greyling is marked tame, so even going for the owner it must not become the
            // companion's target.
            tame.m_tamed = true;
            GoesFor(tame, player);
            Engine.Run(60);
            Assert.Null(ai.GetTargetCreature());

            Character wild = Spawn("Greyling", player.transform.position + new Vector3(0f, 0f, 10f));
            GoesFor(wild, player);
            Engine.Run(60);
            Assert.Same(wild, ai.GetTargetCreature());
            // With the combat log on, the fight is logged with the reason that the foe was going
            // for the leader or the companion.
            Assert.Contains(game.Logs, l => l.Contains("Companion combat: ") && l.Contains(" goes for ") && l.Contains("it is going for you or for it"));
            Plugin.CompanionCombatLog.Entry.Value = false;
            GameStart.Stop();
        }

        [Fact]
        public void GuardHoldsItsPostFightsInsideTheRadiusAndStandsDownWhenCalled()
        {
            Player player = StartHost("Warden");
            Plugin.GuardRadius.Entry.Value = 10f;
            Plugin.GuardLeash.Entry.Value = 10f;
            CompanionBehaviour companion = Blow(player);
            MonsterAI ai = companion.Body.GetComponent<MonsterAI>();
            float baseRange = ai.m_alertRange;
            // The BarracksSpot order makes it stay, and a warrior with a home and no one to follow
            // guards it.
            Order(companion, Ui.Barracks.Kind.BarracksSpot, "", Vector3.zero);
            Engine.Run(100);
            ZDO zdo = companion.Zdo;
            Vector3 home = zdo.GetVec3(CompanionBehaviour.HomeKey, Vector3.zero);
            // Guarding turns on patrol with the home as the patrol point.
            Assert.True(zdo.GetBool(ZDOVars.s_patrol, false));
            Assert.True(Vector3.Distance(home, zdo.GetVec3(ZDOVars.s_patrolPoint, Vector3.zero)) < 0.01f);
            // The leash is kept 2 m beyond the radius.
            Assert.Equal(12f, ai.m_alertRange);
            Assert.Contains(game.Logs, l => l.Contains("is guarding") && l.Contains("fights anything within 10 m and chases up to 12 m"));

            // 11 m is outside the 10 m radius but inside the 12 m alert range, so it is seen and
            // not fought.
            Character outside = Spawn("Greyling", home + new Vector3(11f, 0f, 0f));
            Engine.Run(60);
            Assert.Null(ai.GetTargetCreature());
            Assert.Contains("guarding, watching", zdo.GetString(CompanionBehaviour.TaskKey, ""));

            // 7 m is inside the radius, so this Greyling becomes the target.
            Character inside = Spawn("Greyling", home + new Vector3(0f, 0f, -7f));
            Engine.Run(60);
            Assert.Same(inside, ai.GetTargetCreature());

            // Called to follow, it is off duty: the alert range is its own again.
            Order(companion, Ui.Barracks.Kind.Follow, "Warden", Vector3.zero);
            Engine.Run(30);
            // The alert range read before the first order comes back once it follows again.
            Assert.Equal(baseRange, ai.m_alertRange);
            GameStart.Stop();
        }

        [Fact]
        public void BadlyHurtCompanionFallsBackUntilItHasHealedAbove()
        {
            Player player = StartHost("Medic");
            // It should retreat below 30 % health.
            Plugin.CompanionRetreatHealth.Entry.Value = 0.3f;
            CompanionBehaviour companion = Blow(player);
            Character body = companion.Body;
            MonsterAI ai = body.GetComponent<MonsterAI>();
            Character foe = Spawn("Greyling", player.transform.position + new Vector3(0f, 0f, 12f));
            // The fight is started directly, so the retreat can be seen dropping a target.
            CompanionFight.Engage(body, ai, foe, "test");
            Assert.Same(foe, ai.GetTargetCreature());

            // 20 % is under the 30 % threshold, so it flees and drops its target.
            body.SetHealth(body.GetMaxHealth() * 0.2f);
            Engine.Run(30);
            Assert.True(companion.Fleeing);
            Assert.Null(ai.GetTargetCreature());
            Assert.Contains(game.Logs, l => l.Contains("is badly hurt and falls back to you to heal."));

            // 32 % is above the threshold but below the 35 % it must reach.
            body.SetHealth(body.GetMaxHealth() * 0.32f);
            Engine.Run(30);
            Assert.True(companion.Fleeing);
            // At 40 % it is above the 35 % mark and stops fleeing.
            body.SetHealth(body.GetMaxHealth() * 0.4f);
            Engine.Run(30);
            Assert.False(companion.Fleeing);
            Assert.Contains(game.Logs, l => l.Contains("has healed up and is ready to fight again."));
            GameStart.Stop();
        }

        [Fact]
        public void GathererRunsFromWhatGoesForItBackToItsLeader()
        {
            Player player = StartHost("Forager");
            CompanionBehaviour gatherer = Blow(player, "MP_GathererHorn");
            Assert.Equal((int)Role.Gatherer, gatherer.Zdo.GetInt("MP_CompanionRole", -1));
            Character body = gatherer.Body;
            // The gatherer is put 9 m ahead of the player, and the foe another 8 m beyond, 17 m
            // from the player.
            body.transform.position = player.transform.position + new Vector3(0f, 0f, 9f);
            Character foe = Spawn("Greyling", body.transform.position + new Vector3(0f, 0f, 8f));
            GoesFor(foe, body);
            Engine.Run(60);
            Assert.True(gatherer.Fleeing);
            Assert.Contains(game.Logs, l => l.Contains("Gatherer ") && l.Contains(" is running from ") && l.EndsWith(" back to you."));
            Assert.StartsWith("running from a", gatherer.Zdo.GetString(CompanionBehaviour.TaskKey, ""));
            GameStart.Stop();
        }

        [Fact]
        public void HealerTendsTheHurtInItsRangeAtItsPace()
        {
            Player player = StartHost("Patient");
            Plugin.HealerCompanion.Entry.Value = true;
            // 5 health every 5 seconds.
            Plugin.HealerHealAmount.Entry.Value = 5f;
            Plugin.HealerHealSeconds.Entry.Value = 5f;
            CompanionBehaviour companion = Blow(player);
            // The order argument "4" makes it a Healer, and the Follow order keeps it with the
            // patient.
            Order(companion, Ui.Barracks.Kind.Role, "4", Vector3.zero);
            Order(companion, Ui.Barracks.Kind.Follow, "Patient", Vector3.zero);
            Assert.Equal((int)Role.Healer, companion.Zdo.GetInt("MP_CompanionRole", -1));
            // From 5 health, the first heal within 60 updates gives 10, and one more by 250
            // updates later gives 15.
            player.SetHealth(5f);
            Engine.Run(60);
            Assert.Equal(10f, player.GetHealth());
            Engine.Run(250);
            Assert.Equal(15f, player.GetHealth());

            // Healers off: the stored role reads as a warrior, and nobody is healed.
            Plugin.HealerCompanion.Entry.Value = false;
            Engine.Run(60);
            // The health is read after the healer setting has taken hold, and must not change over
            // the next 300 updates.
            float now = player.GetHealth();
            Engine.Run(300);
            Assert.Equal(now, player.GetHealth());
            GameStart.Stop();
        }

        [Fact]
        public void FeederFromTheHammerFeedsAHungryCompanionItsBestFood()
        {
            Player player = StartHost("Cook");
            PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Piece feederPiece = hammer.m_pieces.Single(p => p.name == "MP_CompanionFeeder").GetComponent<Piece>();
            // The cost is compared as sorted "name:amount" strings, so the order of the resources
            // does not matter.
            Assert.Equal(new[] { "Resin:2", "Wood:10" }, feederPiece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount).OrderBy(x => x));

            CompanionBehaviour companion = Blow(player);
            Character body = companion.Body;
            player.GetInventory().AddItem(Stack("Wood", 10));
            player.GetInventory().AddItem(Stack("Resin", 2));
            Container feeder = Build<Container>(player, "MP_CompanionFeeder");
            Assert.Contains("No food in it", feeder.GetHoverText());
            // 3 raspberries and 2 blueberries make the 5 pieces of food the hover text counts.
            feeder.GetInventory().AddItem(Stack("Raspberry", 3));
            feeder.GetInventory().AddItem(Stack("Blueberries", 2));
            Assert.Contains("5 pieces of food", feeder.GetHoverText());
            Assert.Contains("Companions within 10 m eat here", feeder.GetHoverText());

            // The companion's base max health as stored in its ZDO, before any food.
            float baseHealth = companion.Zdo.GetFloat("MP_MaxHealth", 0f);
            Engine.Run(400);
            // It ate the blueberries, the food that heals the most.
            Assert.Equal(1, feeder.GetInventory().CountItems("$item_blueberries"));
            Assert.Equal(3, feeder.GetInventory().CountItems("$item_raspberries"));
            string fed = companion.Zdo.GetString(CompanionFeeder.FedKey, "");
            // The fed record starts with the item, then 8, 1 and 600: 8 is the max health the meal
            // adds below, and 600 seconds are the 10 minutes in the log.
            Assert.StartsWith("$item_blueberries|8|1|600|", fed);
            Assert.Equal(baseHealth + 8f, body.GetMaxHealth(), 2);
            Assert.Contains(game.Logs, l => l.Contains(" ate a") && l.Contains("from a feeder and is fed for 10 min."));
            GameStart.Stop();
        }

        private static ItemDrop Drop(string name, Vector3 at)
        {
            // Spawns an item prefab on the ground at the given spot, from ObjectDB rather than
            // ZNetScene.
            GameObject go = Object.Instantiate(ObjectDB.instance.GetItemPrefab(name), at, Quaternion.identity);
            return go.GetComponent<ItemDrop>();
        }

        [Fact]
        public void GathererFetchesWhatLiesAboutAndTakesAFullBagToAChest()
        {
            Player player = StartHost("Hoarder");
            // Its once-a-second work finds it about 3 m off the chest when it gets there: a chest range under that leaves the filling to the trip.
            Plugin.GathererChestRange.Entry.Value = 2.5f;
            Plugin.GathererReach.Entry.Value = 10f;
            CompanionBehaviour gatherer = Blow(player, "MP_GathererHorn");
            player.GetInventory().AddItem(Stack("Wood", 10));
            Container chest = Build<Container>(player, "piece_chest_wood");
            // The chest is 12 m off: beyond the chest range from where it stands, within reach and range of him.
            player.transform.position -= new Vector3(0f, 0f, 10f);
            gatherer.Body.transform.position -= new Vector3(0f, 0f, 10f);
            Inventory bag = gatherer.Body.GetComponent<Container>().GetInventory();
            // Seven single stacks still leave an empty slot, so the bag is not yet full.
            foreach (string name in new[] { "Stone", "Resin", "Coins", "CarrotSeeds", "RottenMeat", "Dandelion", "Thistle" })
                bag.AddItem(Stack(name, 1));
            Assert.True(bag.HaveEmptySlot());

            // The loose wood is 7 m from the player, inside the 10 m reach.
            ItemDrop wood = Drop("Wood", player.transform.position + new Vector3(7f, 0f, 0f));
            Engine.Run(200);
            // After 200 updates nothing has gone into the chest yet.
            Assert.Equal(0, chest.GetInventory().GetAllItems().Count);
            Engine.Run(600);
            Assert.True(wood == null);
            // 8 stacks are the seven from the bag plus the fetched wood.
            Assert.Equal(8, chest.GetInventory().GetAllItems().Count);
            Assert.Equal(1, chest.GetInventory().CountItems("$item_wood"));
            Assert.Empty(bag.GetAllItems());
            Assert.Contains(game.Logs, l => l.Contains("Gatherer ") && l.Contains(" put 8 stack(s) into a chest."));
            Plugin.GathererChestRange.Entry.Value = 10f;
            GameStart.Stop();
        }

        [Fact]
        public void GathererChopsATreeInReachWithTheAxeInItsBagWhichWears()
        {
            Player player = StartHost("Woodward");
            CompanionBehaviour gatherer = Blow(player, "MP_GathererHorn");
            Inventory bag = gatherer.Body.GetComponent<Container>().GetInventory();
            bag.AddItem(Stack("AxeBronze", 1));
            ItemDrop.ItemData axe = bag.GetAllItems().Single();
            float durability = axe.m_durability;
            GameObject go = new GameObject("Beech");
            // The object is kept inactive while its components are added, so they start only after
            // the tree's health and position are set.
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            go.AddComponent<BoxCollider>();
            go.AddComponent<TreeBase>().m_health = 80f;
            go.transform.position = player.transform.position + new Vector3(6f, 0f, 0f);
            go.SetActive(true);
            Engine.Run(600);
            Assert.True(go == null);
            // Chopping the tree down wears the bag's axe by 2.
            Assert.Equal(durability - 2f, axe.m_durability, 3);
            Assert.Contains(game.Logs, l => l.Contains("Gatherer ") && l.Contains(" is chopping Beech "));
            GameStart.Stop();
        }

        [Fact]
        public void GardenerPicksRipeFieldCropsStoresThemAndSowsAgain()
        {
            Player player = StartHost("Farmer");
            CompanionBehaviour gardener = Blow(player, "MP_GardenerHorn");
            Assert.Equal((int)Role.Gardener, gardener.Zdo.GetInt("MP_CompanionRole", -1));
            Inventory bag = gardener.Body.GetComponent<Container>().GetInventory();
            bag.AddItem(Stack("CarrotSeeds", 3));
            player.GetInventory().AddItem(Stack("Wood", 10));
            Container chest = Build<Container>(player, "piece_chest_wood");
            // The carrot is planted 1.5 m from the gardener.
            Vector3 spot = gardener.Body.transform.position + new Vector3(1.5f, 0f, 0f);
            Pickable carrot = Object.Instantiate(ZNetScene.instance.GetPrefab("Pickable_Carrot"), spot, Quaternion.identity).GetComponent<Pickable>();
            // Wild forage is left alone.
            Pickable berries = Object.Instantiate(ZNetScene.instance.GetPrefab("Pickable_Raspberry"), spot + new Vector3(0f, 0f, 1f), Quaternion.identity).GetComponent<Pickable>();
            Engine.Run(200);

            Assert.True(carrot == null);
            Assert.False(berries.GetPicked());
            // 3 carrot seeds down to 2: one was sown where the carrot was picked.
            Assert.Equal(2, bag.CountItems("$item_carrotseeds"));
            // The new carrot sapling stands on the picked carrot's spot.
            Assert.Contains(Object.FindObjectsOfType<Plant>(), p => Utils.GetPrefabName(p.gameObject) == "sapling_carrot" && Vector3.Distance(p.transform.position, spot) < 0.01f);
            // The picked carrot is counted in the chest or still in the bag, since it may not have
            // been stored yet.
            Assert.Equal(1, chest.GetInventory().CountItems("$item_carrot") + bag.CountItems("$item_carrot"));
            Assert.Contains(game.Logs, l => l.Contains("Gardener ") && l.Contains(" picked 1 and sowed 0."));
            GameStart.Stop();
        }

        [Fact]
        public void StuckCompanionStepsAsideThenIsMovedBesideItsOwner()
        {
            Player player = StartHost("Pathfinder");
            // Recall is off, so only the unstuck setting can move it.
            Plugin.CompanionRecallDistance.Entry.Value = 0f;
            CompanionBehaviour companion = Blow(player);
            Character body = companion.Body;
            ConfigEntry<bool> unstuck = (ConfigEntry<bool>)CompanionUnstuck.Setting.Entry;
            // Held fast: it cannot walk a step.
            body.m_speed = body.m_runSpeed = 0f;
            // The player moves 12 m off, out of its reach.
            player.transform.position += new Vector3(0f, 0f, 12f);

            unstuck.Value = false;
            Engine.Run(600);
            Assert.True(Flat(body, player) > 10f, "off, it stays where it is stuck");

            unstuck.Value = true;
            Engine.Run(200);
            // After 200 updates it is still more than 8 m off: it first tries stepping aside.
            Assert.True(Flat(body, player) > 8f);
            Engine.Run(500);
            // Later it is moved to within 4 m of its owner.
            Assert.True(Flat(body, player) < 4f);
            Assert.Contains(game.Logs, l => l.Contains(" was stuck and was moved beside Pathfinder."));
            unstuck.Value = false;
            GameStart.Stop();
        }

        [Fact]
        public void WolfAndBoarSaddlesAreCraftedOnlyWhileMountsAreOn()
        {
            Player player = StartHost("Rider");
            Plugin.MountsEnabled.Entry.Value = false;
            Engine.Run(3);
            ItemDrop wolf = ObjectDB.instance.GetItemPrefab("MP_SaddleWolf").GetComponent<ItemDrop>();
            ItemDrop boar = ObjectDB.instance.GetItemPrefab("MP_SaddleBoar").GetComponent<ItemDrop>();
            // The wolf saddle has a max quality of 4 and weighs 8.
            Assert.Equal(4, wolf.m_itemData.m_shared.m_maxQuality);
            Assert.Equal(8f, wolf.m_itemData.m_shared.m_weight);
            Assert.Equal("Wolf saddle", Localization.instance.Localize(wolf.m_itemData.m_shared.m_name));
            Recipe wolfRecipe = ObjectDB.instance.m_recipes.Single(r => r.m_item == wolf);
            Recipe boarRecipe = ObjectDB.instance.m_recipes.Single(r => r.m_item == boar);
            Assert.Equal(2, wolfRecipe.m_minStationLevel);
            Assert.Equal(1, boarRecipe.m_minStationLevel);
            Assert.Contains(wolfRecipe.m_resources, r => r.m_resItem.name == "WolfPelt" && r.m_amount == 3);
            // Mounts are off, so the wolf recipe starts disabled.
            Assert.False(wolfRecipe.m_enabled);
            // Lox keep the game's own saddle.
            Assert.Same(ObjectDB.instance.GetItemPrefab("SaddleLox").GetComponent<ItemDrop>(), Mounts.Kinds["Lox"].Item);

            Plugin.MountsEnabled.Entry.Value = true;
            Engine.Run(3);
            Assert.True(wolfRecipe.m_enabled && boarRecipe.m_enabled);
            Plugin.MountsEnabled.Entry.Value = false;
            Engine.Run(3);
            Assert.False(wolfRecipe.m_enabled);
            GameStart.Stop();
        }

        [Fact]
        public void CompanionOpensAClosedDoorInItsWayAndClosesItBehindIt()
        {
            Player player = StartHost("Doorkeeper");
            // Recall is off, so walking through the door is its only way to the player.
            Plugin.CompanionRecallDistance.Entry.Value = 0f;
            CompanionBehaviour companion = Blow(player);
            Character body = companion.Body;
            float walk = body.m_speed, run = body.m_runSpeed;
            // The companion is put 12 m behind the player, with the door 1 m ahead of it, in its
            // way.
            body.transform.position = player.transform.position + new Vector3(0f, 0f, -12f);
            ZNetView door = Object.Instantiate(ZNetScene.instance.GetPrefab("wood_door"), body.transform.position + new Vector3(0f, 0f, 1f), Quaternion.identity).GetComponent<ZNetView>();
            // The closed door holds it where it stands.
            body.m_speed = body.m_runSpeed = 0f;
            Engine.Run(120);
            // A non-zero door state means the companion opened it.
            Assert.NotEqual(0, door.GetZDO().GetInt(ZDOVars.s_state, 0));

            body.m_speed = walk;
            body.m_runSpeed = run;
            Engine.Run(250);
            // Once its speeds are restored it walks more than 3.5 m clear of the door, which must
            // then be closed.
            Assert.True(Vector3.Distance(body.transform.position, door.transform.position) > 3.5f);
            Assert.Equal(0, door.GetZDO().GetInt(ZDOVars.s_state, 0));
            GameStart.Stop();
        }

        [Fact]
        public void GardenerAtItsSignPicksReplantsAndStoresTheCrop()
        {
            Player player = StartHost("Groundskeeper");
            Plugin.CompanionJobs.Entry.Value = true;
            Engine.Run(3);
            CompanionBehaviour companion = Blow(player);
            Inventory bag = companion.Body.GetComponent<Container>().GetInventory();
            bag.AddItem(Stack("Cultivator", 1));
            bag.AddItem(Stack("CarrotSeeds", 2));
            player.GetInventory().AddItem(Stack("Wood", 20));
            // Facing 180 degrees puts the chest behind the player; the sign is built ahead so it
            // is what the player hovers.
            player.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            Container chest = Build<Container>(player, "piece_chest_wood");
            player.transform.rotation = Quaternion.identity;
            GardenSign sign = Build<GardenSign>(player, "MP_GardenSign");
            // The carrot grows 4 m from the sign.
            Vector3 spot = sign.transform.position + new Vector3(4f, 0f, 0f);
            Pickable carrot = Object.Instantiate(ZNetScene.instance.GetPrefab("Pickable_Carrot"), spot, Quaternion.identity).GetComponent<Pickable>();
            Engine.Run(2);
            // Use on the sign while the companion follows gives it the garden.
            Input.Tap(KeyCode.E);
            Engine.Run(3);
            Assert.Equal((int)JobKind.Gardener, companion.Zdo.GetInt("MP_Job", 0));

            Engine.Run(1500);
            // A picked carrot may be destroyed or left in its picked state, and either passes.
            Assert.True(carrot == null || carrot.GetPicked());
            Assert.Contains(Object.FindObjectsOfType<Plant>(), p => Utils.GetPrefabName(p.gameObject) == "sapling_carrot" && Vector3.Distance(p.transform.position, spot) < 0.5f);
            // 2 seeds down to 1: one was sown again.
            Assert.Equal(1, bag.CountItems("$item_carrotseeds"));
            Assert.Equal(1, chest.GetInventory().CountItems("$item_carrot"));
            // The tally goes into its log at most every 45 s.
            Engine.Run(1200);
            string log = companion.Zdo.GetString("MP_JobLog", "");
            Assert.Contains("jobs_log_picked", log);
            Assert.Contains("jobs_log_planted", log);
            Plugin.CompanionJobs.Entry.Value = false;
            GameStart.Stop();
        }

        /// <summary>A host whose companion may take jobs: a chest built behind the player, an oven in front.</summary>
        private static (Player, CompanionBehaviour, Container, CookingStation) Kitchen(string name)
        {
            // Jobs are on for this host, and a companion is called.
            Player player = StartHost(name);
            Plugin.CompanionJobs.Entry.Value = true;
            Engine.Run(3);
            CompanionBehaviour companion = Blow(player);
            // 10 wood and 15 stone are given for building the chest and the oven.
            player.GetInventory().AddItem(Stack("Wood", 10));
            player.GetInventory().AddItem(Stack("Stone", 15));
            // Built facing 180 degrees, the chest ends up behind; the oven is built last, ahead,
            // so use falls on it.
            player.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            Container chest = Build<Container>(player, "piece_chest_wood");
            player.transform.rotation = Quaternion.identity;
            CookingStation oven = Build<CookingStation>(player, "piece_oven");
            return (player, companion, chest, oven);
        }

        [Fact]
        public void CookAtAnOvenFuelsItLoadsTheDoughAndStoresTheBread()
        {
            (_, CompanionBehaviour companion, Container chest, CookingStation oven) = Kitchen("Baker");
            // 2 dough and 5 wood in the chest supply the bread and the fuel.
            chest.GetInventory().AddItem(Stack("BreadDough", 2));
            chest.GetInventory().AddItem(Stack("Wood", 5));
            Engine.Run(2);
            Assert.Contains("to cook here", oven.GetHoverText());

            Input.Tap(KeyCode.E);
            Engine.Run(3);
            Assert.Equal((int)JobKind.Cook, companion.Zdo.GetInt("MP_Job", 0));
            Assert.Contains(MessageHud.instance.m_shown, m => m.text.EndsWith("cooks here now."));

            // After 1800 updates both loaves are in the chest, the dough is used and all 5 wood
            // went to the oven, which still holds fuel.
            Engine.Run(1800);
            Assert.Equal(2, chest.GetInventory().CountItems("$item_bread"));
            Assert.Equal(0, chest.GetInventory().CountItems("$item_breaddough"));
            Assert.Equal(0, chest.GetInventory().CountItems("$item_wood"));
            Assert.True(oven.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f);
            // The log is written only now and then, so the test waits more updates before reading
            // it.
            Engine.Run(1500);
            Assert.Contains("jobs_log_cooked", companion.Zdo.GetString("MP_JobLog", ""));
            Plugin.CompanionJobs.Entry.Value = false;
            GameStart.Stop();
        }

        [Fact]
        public void CookFillsAFermenterFromTheChestAndTapsItWhenReady()
        {
            (Player player, CompanionBehaviour companion, Container chest, CookingStation oven) = Kitchen("Brewer");
            // The content has no fermenter piece: one is set beside the oven, turning a raspberry into two blueberries.
            GameObject go = new GameObject("fermenter") { layer = LayerMask.NameToLayer("piece") };
            go.transform.position = oven.transform.position + new Vector3(2f, 0f, 0f);
            go.AddComponent<ZNetView>();
            go.AddComponent<BoxCollider>();
            // The player is set as the creator, making the barrel his.
            go.AddComponent<Piece>().SetCreator(player.GetPlayerID());
            Fermenter barrel = go.AddComponent<Fermenter>();
            barrel.m_name = "$piece_fermenter";
            // A fermentation time of 1 second keeps the wait short.
            barrel.m_fermentationDuration = 1.0;
            barrel.m_conversion.Add(new Fermenter.ItemConversion { m_from = ObjectDB.instance.GetItemPrefab("Raspberry").GetComponent<ItemDrop>(), m_to = ObjectDB.instance.GetItemPrefab("Blueberries").GetComponent<ItemDrop>(), m_producedItems = 2 });
            // Under a roof: the cook fills only a covered barrel.
            GameObject roof = new GameObject("roof") { layer = LayerMask.NameToLayer("piece") };
            roof.transform.position = go.transform.position + new Vector3(0f, 3f, 0f);
            // The roof is a 12 × 12 m slab 3 m above the barrel.
            roof.AddComponent<BoxCollider>().size = new Vector3(12f, 0.2f, 12f);
            chest.GetInventory().AddItem(Stack("Raspberry", 1));
            Engine.Run(2);

            Input.Tap(KeyCode.E);
            Engine.Run(3);
            Assert.Equal((int)JobKind.Cook, companion.Zdo.GetInt("MP_Job", 0));
            ZDO vat = go.GetComponent<ZNetView>().GetZDO();
            // RunUntil keeps updating until the condition holds, and returns true if it did.
            Assert.True(Engine.RunUntil(() => vat.GetInt(ZDOVars.s_content, 0) != 0));
            // The barrel stores its content as the stable hash of the item's prefab name.
            Assert.Equal("Raspberry".GetStableHashCode(), vat.GetInt(ZDOVars.s_content, 0));
            Assert.Equal(0, chest.GetInventory().CountItems("$item_raspberries"));
            // One raspberry comes back out as two blueberries, and the barrel is left empty.
            Assert.True(Engine.RunUntil(() => chest.GetInventory().CountItems("$item_blueberries") == 2));
            Assert.Equal(0, vat.GetInt(ZDOVars.s_content, 0));
            Plugin.CompanionJobs.Entry.Value = false;
            GameStart.Stop();
        }

        [Fact]
        public void CompanionKeepsItsBowInCloseWhileItHasArrows()
        {
            Player player = StartHost("Archer");
            CompanionBehaviour companion = Blow(player);
            Humanoid hands = (Humanoid)companion.Body;
            MonsterAI ai = hands.GetComponent<MonsterAI>();
            Inventory inventory = hands.GetInventory();
            inventory.AddItem(Stack("BowFineWood", 1));
            inventory.AddItem(Stack("ArrowWood", 20));
            inventory.AddItem(Stack("SwordBronze", 1));
            ItemDrop.ItemData bow = inventory.GetAllItems().Single(i => i.m_shared.m_name == "$item_bow_finewood");
            Assert.True(hands.EquipItem(bow));
            // The foe is only 1.2 m away, where a melee weapon could be picked over the bow.
            Character foe = Spawn("Greyling", hands.transform.position + new Vector3(0f, 0f, 1.2f));
            Assert.True(CompanionFight.Engage(hands, ai, foe, "test"));
            Engine.Run(10);
            // With arrows in the bag, the bow stays in hand even at close range.
            Assert.Same(bow, hands.GetCurrentWeapon());

            // Out of arrows, the game's pick takes the sword in close.
            inventory.RemoveItem("$item_arrow_wood", 20);
            Engine.Run(10);
            Assert.Equal("$item_sword_bronze", hands.GetCurrentWeapon()?.m_shared.m_name);
            GameStart.Stop();
        }

        [Fact]
        public void MountWhistleKeyIsHeardOnlyWhileMountsAreOn()
        {
            Player player = StartHost("Whistler");
            // The J key becomes the whistle for this test.
            Plugin.MountWhistleKey.Value = new KeyboardShortcut(KeyCode.J);
            Plugin.MountsEnabled.Entry.Value = false;
            Engine.Run(3);
            // The number of messages shown so far, to check the key adds none while mounts are
            // off.
            int shown = MessageHud.instance.m_shown.Count;
            Input.Tap(KeyCode.J);
            Engine.Run(3);
            Assert.Equal(shown, MessageHud.instance.m_shown.Count);

            Plugin.MountsEnabled.Entry.Value = true;
            Engine.Run(3);
            Input.Tap(KeyCode.J);
            Engine.Run(3);
            // With mounts on, the key is heard and reports that no mount is in range.
            Assert.Equal("None of your mounts is within 150 m.", MessageHud.instance.m_shown.Last().text);
            Plugin.MountsEnabled.Entry.Value = false;
            // The key is cleared here as well as in Dispose.
            Plugin.MountWhistleKey.Value = new KeyboardShortcut(KeyCode.None);
            GameStart.Stop();
        }
    }
}
