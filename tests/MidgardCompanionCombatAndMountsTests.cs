/*
 * Drives a hosted game frame by frame, with simulated key taps, to check two things: how
 * companions fight, and how MidgardPlus mounts behave. The mount checks cover saddle tiers, riding
 * stats and levels, size growth, the whistle, the tame skills window, and how the plugin yields to
 * other riding mods. The helpers are used in a fixed order: start a host with Mounts on, tame a
 * wolf, put a saddle of a chosen quality in the player's inventory, or blow a companion horn.
 * Plugin settings are global config entries, so after changing one each test runs a few frames
 * before it asserts the reaction.
 */
using System.Linq;
using BepInEx.Configuration;
using MidgardPlus;
using MidgardPlus.Content;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>MidgardPlus mounts, run from its start as the host loads it: a host whose player tames, saddles and rides a wolf.</summary>
    public partial class MidgardCompanionsTests
    {
        /// <summary>A host whose world has mounts on.</summary>
        private static Player StartMountHost(string name)
        {
            // The first frames let the world and the local player come up before the Mounts entry
            // is changed. The frames after the change give the plugin time to apply it before the
            // test touches any tame.
            GameStart.Start(GameStart.Role.Host, Game.FreePort(), name);
            Engine.Run(3);
            Plugin.MountsEnabled.Entry.Value = true;
            Engine.Run(2);
            return Player.m_localPlayer;
        }

        /// <summary>
        /// The wolf comes from the game's own Wolf prefab, placed at an offset from the player. One
        /// frame runs before Tame() so its components are awake. The returned Tameable is where
        /// later checks read m_saddle.
        /// </summary>
        private static Tameable TameWolf(Player player, Vector3 offset)
        {
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"), player.transform.position + offset, Quaternion.identity);
            Engine.Run(1);
            Tameable tame = go.GetComponent<Tameable>();
            tame.Tame();
            return tame;
        }

        /// <summary>
        /// The item data is cloned from the MP_SaddleWolf prefab. Its drop prefab is set so the
        /// item can be turned back into a world object when dropped. Its quality is what the mount
        /// code stores as the saddle tier.
        /// </summary>
        private static ItemDrop.ItemData Saddle(Player player, int quality)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab("MP_SaddleWolf");
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_quality = quality;
            Assert.True(player.GetInventory().AddItem(item));
            // The item is looked up again by name so the caller holds the entry the inventory
            // actually keeps.
            return player.GetInventory().GetAllItems().Last(i => i.m_shared.m_name == item.m_shared.m_name);
        }

        /// <summary>Turns companions on, blows a new companion horn from hotbar slot 1 and returns the companion that came.</summary>
        private static CompanionBehaviour SwitchOnAndBlow(Player player)
        {
            Plugin.CompanionsEnabled.Entry.Value = true;
            Engine.Run(2);
            // The horn goes into slot (0,0), which is the slot the Alpha1 hotbar tap uses.
            Assert.True(player.GetInventory().AddItem(Stack("MP_CompanionHorn", 1), new Vector2i(0, 0)));
            CompanionBehaviour[] before = Object.FindObjectsOfType<CompanionBehaviour>();
            Input.Tap(KeyCode.Alpha1);
            Engine.Run(2);
            // Comparing with the snapshot taken before the tap picks out only the newly called
            // companion. First throws if none appeared.
            return Object.FindObjectsOfType<CompanionBehaviour>().First(c => !before.Contains(c));
        }

        [Fact]
        public void ACompanionRaisesItsShieldAgainstASwingInReachAndHoldsItsBowDrawnOnATarget()
        {
            Player player = StartMountHost("Shieldbearer");
            CompanionBehaviour companion = SwitchOnAndBlow(player);
            // The cast throws if the companion's body is not a Humanoid.
            Humanoid hands = (Humanoid)companion.Body;
            MonsterAI ai = hands.GetComponent<MonsterAI>();
            Inventory bag = hands.GetInventory();
            bag.AddItem(Stack("ShieldBronzeBuckler", 1));
            ItemDrop.ItemData shield = bag.GetAllItems().Last(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield);
            Assert.True(hands.EquipItem(shield));
            Assert.Same(shield, hands.LeftItem);
            // The Traverse field reads the private m_blocking flag anew each time Value is read,
            // so the later asserts see its live state.
            var blocking = HarmonyLib.Traverse.Create(hands).Field<bool>("m_blocking");

            // The foe stands 3 m away, inside the 5 m reach tested below.
            Humanoid foe = (Humanoid)Spawn("Greydwarf", hands.transform.position + new Vector3(0f, 0f, 3f));
            foe.GetInventory().AddItem(Stack("SwordIron", 1));
            Assert.True(foe.EquipItem(foe.GetInventory().GetAllItems().Single()));
            Assert.True(CompanionFight.Engage(hands, ai, foe, "test"));
            Engine.Run(5);
            Assert.False(blocking.Value, "no shield up while the foe is not swinging");

            // After the foe starts a swing, 0.3 s gives the companion time to react.
            Assert.True(foe.StartAttack(null, false));
            Engine.RunSeconds(0.3f);
            Assert.True(blocking.Value);
            // Out of 5 m a swing does not hold it up.
            foe.transform.position = hands.transform.position + new Vector3(0f, 0f, 12f);
            Assert.True(CompanionFight.Engage(hands, ai, foe, "test"));
            foe.StartAttack(null, false);
            // The foe is confirmed mid-swing, so the false that follows is due to the 12 m
            // distance and not to a missing swing.
            Assert.True(foe.InAttack());
            Engine.RunSeconds(0.3f);
            Assert.False(blocking.Value);

            // A bow in hand holds its draw while there is a target, and lets go once the target is gone.
            bag.AddItem(Stack("BowFineWood", 1));
            // Arrows go in beside the bow so it has ammunition to draw.
            bag.AddItem(Stack("ArrowWood", 20));
            Assert.True(hands.EquipItem(bag.GetAllItems().Last(i => i.m_shared.m_name == "$item_bow_finewood")));
            Assert.True(CompanionFight.Engage(hands, ai, foe, "test"));
            Engine.RunSeconds(0.3f);
            ZSyncAnimation anim = hands.GetZAnim();
            // The draw is read from the bow_aim animator bool, synced through ZSyncAnimation.
            Assert.True(anim.GetBool("bow_aim"));
            // Destroying the foe removes the target; the draw should drop within the next 0.3 s.
            Object.Destroy(foe.gameObject);
            Engine.RunSeconds(0.3f);
            Assert.False(anim.GetBool("bow_aim"));
        }

        [Fact]
        public void TheCombatLogTellsTargetWeaponWhyNotSwingingSwingsAndHits()
        {
            Player player = StartMountHost("Chronicler");
            // The combat log is switched on before the companion is called, so every line from the
            // engagement is captured.
            Plugin.CompanionCombatLog.Entry.Value = true;
            CompanionBehaviour companion = SwitchOnAndBlow(player);
            Humanoid hands = (Humanoid)companion.Body;
            hands.GetInventory().AddItem(Stack("SwordIron", 1));
            Assert.True(hands.EquipItem(hands.GetInventory().GetAllItems().Last(i => i.m_shared.m_name == "$item_sword_iron")));
            Character foe = Spawn("Greyling", hands.transform.position + new Vector3(0f, 0f, 20f));
            // The Greyling sits 20 m away with both speeds zeroed, so it never comes into sword
            // reach. That is why the "is not swinging" line is expected.
            foe.m_speed = foe.m_runSpeed = 0f;
            Assert.True(CompanionFight.Engage(hands, hands.GetComponent<MonsterAI>(), foe, "test"));
            Engine.RunSeconds(4f);
            // Log lines carry the companion's localized name, while enemy and item names stay as $
            // tokens.
            string name = Localization.instance.Localize(companion.Body.m_name);
            Assert.Contains(game.Logs, l => l.Contains("Companion combat: " + name + " has a target: $enemy_greyling"));
            Assert.Contains(game.Logs, l => l.Contains("Companion combat: " + name + " picks $item_sword_iron (melee, reach"));
            Assert.Contains(game.Logs, l => l.Contains("Companion combat: " + name + " is not swinging at $enemy_greyling: "));

            // The swing the game starts and the hit it lands are logged too.
            Assert.True(hands.StartAttack(foe, false));
            // The hit is built by hand: 12 slash with the companion as attacker, so the log
            // credits it and reports "for 12.".
            HitData hit = new HitData();
            hit.m_damage.m_slash = 12f;
            hit.SetAttacker(hands);
            foe.Damage(hit);
            Assert.Contains(game.Logs, l => l.Contains("Companion combat: " + name + " swings $item_sword_iron, animation '"));
            Assert.Contains(game.Logs, l => l.Contains("Companion combat: " + name + " hit $enemy_greyling for 12."));
        }

        /// <summary>
        /// Throws if the HUD has shown no message yet.
        /// </summary>
        private static string LastMessage() => MessageHud.instance.m_shown.Last().text;

        [Fact]
        public void AWolfTakesAMidgardSaddleWhoseQualityIsItsTierAndDropsItAtThatTier()
        {
            Player player = StartMountHost("Saddler");
            Tameable tame = TameWolf(player, new Vector3(2f, 0f, 0f));
            // Taming alone gives the wolf an MP_Saddle child, inactive until a saddle is fitted,
            // plus hover text offering a Wolf saddle.
            Sadle sadle = tame.m_saddle;
            Assert.NotNull(sadle);
            Assert.Equal("MP_Saddle", sadle.gameObject.name);
            Assert.False(sadle.gameObject.activeSelf);
            Assert.Contains("Takes a Wolf saddle", tame.GetHoverText());

            // With Mounts off the saddle is refused, and a saddled wolf cannot be mounted.
            Plugin.MountsEnabled.Entry.Value = false;
            Engine.Run(2);
            ItemDrop.ItemData item = Saddle(player, 3);
            // With Mounts off, UseItem still returns true, but the saddle stays in the inventory,
            // as the count of 1 shows.
            Assert.True(tame.UseItem(player, item));
            Assert.Equal(1, player.GetInventory().CountItems(item.m_shared.m_name));
            Plugin.MountsEnabled.Entry.Value = true;
            Engine.Run(2);

            Assert.True(tame.UseItem(player, item));
            Engine.Run(2);
            ZDO zdo = tame.GetComponent<ZNetView>().GetZDO();
            // The fitted quality, 3, is stored on the ZDO as MP_MountTier and appears in the hover
            // text as "saddle tier 3/4".
            Assert.Equal(3, zdo.GetInt("MP_MountTier", 0));
            Assert.True(sadle.gameObject.activeSelf);
            Assert.Equal(0, player.GetInventory().CountItems(item.m_shared.m_name));
            Assert.Contains("Riding level 0/5, saddle tier 3/4", tame.GetHoverText());

            Plugin.MountsEnabled.Entry.Value = false;
            Engine.Run(2);
            // A fitted saddle still refuses riding while Mounts is off, so the player gets no
            // doodad controller.
            Assert.False(sadle.Interact(player, false, false));
            Assert.Null(player.GetDoodadController());
            Plugin.MountsEnabled.Entry.Value = true;
            Engine.Run(2);

            // Taken off (alt use), the saddle drops as a tier 3 item and the tier goes back to 1.
            Assert.True(tame.Interact(player, false, true));
            Engine.Run(2);
            Assert.Equal(1, zdo.GetInt("MP_MountTier", 0));
            Assert.False(sadle.gameObject.activeSelf);
            // Single throws unless exactly one MP_SaddleWolf lies in the world. Its quality of 3
            // shows the tier went back into the item.
            ItemDrop dropped = Object.FindObjectsOfType<ItemDrop>().Single(d => Utils.GetPrefabName(d.gameObject) == "MP_SaddleWolf");
            Assert.Equal(3, dropped.m_itemData.m_quality);
        }

        [Fact]
        public void ARiddenWolfRunsByTierBitesJumpsAndCarriesLevelsWithRidingAndIsRestoredAfter()
        {
            Player player = StartMountHost("Rider");
            Tameable tame = TameWolf(player, new Vector3(2f, 0f, 0f));
            Character body = tame.GetComponent<Character>();
            Assert.True(tame.UseItem(player, Saddle(player, 3)));
            Engine.Run(2);
            Sadle sadle = tame.m_saddle;
            // Carry weight is taken before mounting, to check both the +60 while riding and the
            // return afterwards.
            float carry = player.GetMaxCarryWeight();

            Assert.True(sadle.Interact(player, false, false));
            Assert.Same(sadle, player.GetDoodadController());
            // After mounting, 0.6 s lets the tier bonuses apply.
            Engine.RunSeconds(0.6f);
            // Tier 3: speed x1.12 over the wolf saddle's 4.5 walk and 9 run; stamina 150 x1.4.
            Assert.Equal(4.5f * 1.12f, body.m_speed, 3);
            Assert.Equal(9f * 1.12f, body.m_runSpeed, 3);
            Assert.Equal(150f * 1.4f, sadle.m_maxStamina, 3);
            // The rider is recorded on the ZDO as MP_MountRider, holding the player's ID.
            Assert.Equal(player.GetPlayerID(), tame.GetComponent<ZNetView>().GetZDO().GetLong("MP_MountRider", 0L));
            Assert.Contains(MessageHud.instance.m_shown, m => m.text == "Space jumps, $button_mouse0 bites, E gets off." || m.text.Contains("gets off"));

            // Riding carries 60 more, and the jump costs the saddle 12 stamina.
            Assert.Equal(carry + 60f, player.GetMaxCarryWeight(), 3);
            // This stamina reading is the base for both costs that follow: the jump takes 12, then
            // the bite takes 6, for 18 in all.
            float stamina = sadle.GetStamina();
            Input.Tap(KeyCode.Space);
            Engine.Run(2);
            Assert.Equal(stamina - 12f, sadle.GetStamina(), 3);
            // The attack key bites with the wolf's weapon for 6 stamina (the stand-in wolf has no teeth: it is given a sword).
            Humanoid beast = (Humanoid)body;
            // The sword is the only weapon put in the wolf's inventory, so the bite is checked by
            // seeing the sword as its current weapon.
            beast.GetInventory().AddItem(Stack("SwordIron", 1));
            Input.Tap(KeyCode.Mouse0);
            Engine.Run(1);
            Assert.True(beast.InAttack());
            Assert.Equal("$item_sword_iron", beast.GetCurrentWeapon().m_shared.m_name);
            Assert.Equal(stamina - 18f, sadle.GetStamina(), 3);

            // Ten ridden minutes, moving, bring the first riding level.
            ZDO zdo = tame.GetComponent<ZNetView>().GetZDO();
            // MP_MountRide counts ridden seconds. Seeding 599.8 leaves it 0.2 s short of ten
            // minutes, so one second of moving crosses 600 and raises the level.
            zdo.Set("MP_MountRide", 599.8f);
            Vector3 from = body.transform.position;
            Input.Press(KeyCode.W);
            Engine.RunSeconds(1f);
            Input.Release(KeyCode.W);
            Assert.True(Vector3.Distance(from, body.transform.position) > 2f);
            Assert.True(zdo.GetFloat("MP_MountRide", 0f) > 600f);
            Assert.Contains(MessageHud.instance.m_shown, m => m.text == "$enemy_wolf reached riding level 1.");
            // Level 1 adds 3 %: 5.04 × 1.03 = 5.1912.
            Assert.Equal(4.5f * 1.12f * 1.03f, body.m_speed, 3);

            // Off the saddle, the wolf's own pace and the player's own load come back.
            Assert.True(sadle.Interact(player, false, false));
            Engine.RunSeconds(0.6f);
            // Once the rider is off, the wolf's own speeds of 2 and 8 return, not the saddle's 4.5
            // and 9.
            Assert.Equal(2f, body.m_speed, 3);
            Assert.Equal(8f, body.m_runSpeed, 3);
            Assert.Equal(carry, player.GetMaxCarryWeight(), 3);
        }

        [Fact]
        public void WithMountSizeASaddledWolfStandsBiggerAndGrowsWithItsRidingLevel()
        {
            Player player = StartMountHost("Groom");
            Tameable tame = TameWolf(player, new Vector3(2f, 0f, 0f));
            // Only the Y scale is compared, because that is what the size features set.
            float own = tame.transform.localScale.y;
            Assert.True(tame.UseItem(player, Saddle(player, 1)));
            Engine.RunSeconds(0.6f);
            // A saddle alone does not change the wolf's size.
            Assert.Equal(own, tame.transform.localScale.y, 3);

            MountSize.Setting.Entry.BoxedValue = true;
            Engine.RunSeconds(0.6f);
            // With MountSize on, a saddled wolf stands at 1.5 times its own scale.
            Assert.Equal(own * 1.5f, tame.transform.localScale.y, 3);

            // With growth, the first riding level adds a fifth of the way to the wolf's grown 2.2.
            MountSize.Growth.Entry.BoxedValue = true;
            // Setting MP_MountRide to 600 gives riding level 1. The first level adds a fifth of
            // the gap from 1.5 to 2.2: 1.5 + 0.7 / 5 = 1.64.
            tame.GetComponent<ZNetView>().GetZDO().Set("MP_MountRide", 600f);
            Engine.RunSeconds(0.6f);
            Assert.Equal(own * 1.64f, tame.transform.localScale.y, 3);

            // Mounts off: its own size again.
            Plugin.MountsEnabled.Entry.Value = false;
            // Turning Mounts off restores the wolf's own scale even though the size settings stay
            // on.
            Engine.RunSeconds(0.6f);
            Assert.Equal(own, tame.transform.localScale.y, 3);
        }

        /// <summary>A tame of a kind with no saddle of its own, made as a size mod would breed it.</summary>
        private static Tameable Beast(Player player, float tall)
        {
            // The object stays inactive while its components are added, so their Awake runs only
            // on SetActive(true), with the capsule height already set. That height is the size the
            // mounts-by-size feature measures.
            GameObject go = new GameObject("Bear");
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            go.AddComponent<CapsuleCollider>().height = tall;
            go.AddComponent<Character>().m_name = "$enemy_bear";
            go.AddComponent<MonsterAI>();
            Tameable tame = go.AddComponent<Tameable>();
            go.transform.position = player.transform.position + new Vector3(3f, 0f, 0f);
            go.SetActive(true);
            Engine.Run(2);
            return tame;
        }

        [Fact]
        public void RideAnyTameBigEnoughSaddlesOnlyTamesAsTallAsTheMinimum()
        {
            Player player = StartMountHost("Beastmaster");
            // With the feature off, even a 2 m beast gets no saddle.
            Assert.Null(Beast(player, 2f).m_saddle);

            MountsBySize.Setting.Entry.BoxedValue = true;
            MountsBySize.MinSize.Entry.BoxedValue = 1.8f;
            Engine.Run(2);
            Tameable big = Beast(player, 2f);
            // At or above the 1.8 m minimum, the beast gets the same MP_Saddle child and takes the
            // wolf saddle item.
            Assert.Equal("MP_Saddle", big.m_saddle?.gameObject.name);
            Assert.Equal("MP_SaddleWolf", big.m_saddleItem.name);
            // At 1.5 m, below the minimum, no saddle is added.
            Assert.Null(Beast(player, 1.5f).m_saddle);
        }

        [Fact]
        public void TheWhistleCallsOnlyTheMountsYouLastRodeWithinReach()
        {
            Player player = StartMountHost("Whistler2");
            Plugin.MountWhistleKey.Value = new KeyboardShortcut(KeyCode.J);
            Tameable ridden = TameWolf(player, new Vector3(2f, 0f, 0f));
            Tameable other = TameWolf(player, new Vector3(-2f, 0f, 0f));
            Assert.True(ridden.UseItem(player, Saddle(player, 1)));
            Assert.True(other.UseItem(player, Saddle(player, 1)));
            Engine.Run(2);
            // Only this wolf is mounted and then dismounted, which makes it the last-ridden mount.
            // The other wolf is saddled but never ridden.
            Assert.True(ridden.m_saddle.Interact(player, false, false));
            Engine.RunSeconds(0.6f);
            Assert.True(ridden.m_saddle.Interact(player, false, false));
            Engine.Run(2);

            // From 60 m away, the whistle reaches the mount. It sets the player as the mount's
            // follow target and writes the player's name into the ZDO follow field.
            player.transform.position += new Vector3(60f, 0f, 0f);
            Input.Tap(KeyCode.J);
            Engine.Run(3);
            Assert.Equal("$enemy_wolf comes to your whistle.", LastMessage());
            Assert.Same(player.gameObject, ridden.GetComponent<MonsterAI>().GetFollowTarget());
            Assert.Null(other.GetComponent<MonsterAI>().GetFollowTarget());
            Assert.Equal("Whistler2", ridden.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_follow, ""));

            // Beyond 150 m nothing hears it.
            player.transform.position += new Vector3(200f, 0f, 0f);
            Input.Tap(KeyCode.J);
            Engine.Run(3);
            Assert.Equal("None of your mounts is within 150 m.", LastMessage());
        }

        [Fact]
        public void ATameRollsSkillsWhenTamedAndItsWindowOpensAndClosesOnTheKey()
        {
            Player player = StartMountHost("Tamer");
            // With tame skills still off, the key only shows the turned-off message.
            TameWindow.Key.Value = new KeyboardShortcut(KeyCode.K);
            Input.Tap(KeyCode.K);
            Engine.Run(2);
            Assert.Equal("Tame skills are turned off in this world.", LastMessage());

            TameSkills.Enabled.Entry.BoxedValue = true;
            Engine.Run(2);
            Input.Tap(KeyCode.K);
            Engine.Run(2);
            // With skills on but nothing hovered or ridden, the key asks for a tame.
            Assert.Equal("Point at a tame, or ride one, to see its skills.", LastMessage());

            // The wolf is placed 2 m straight ahead so it becomes the player's hover object.
            Tameable tame = TameWolf(player, new Vector3(0f, 0f, 2f));
            Engine.Run(2);
            // Skills are rolled at taming and stored on the ZDO as five semicolon-separated
            // floats. They are parsed with the invariant culture, and each falls between 0 and 25.
            string[] skills = tame.GetComponent<ZNetView>().GetZDO().GetString("MP_TameSkills", "").Split(';');
            Assert.Equal(5, skills.Length);
            Assert.All(skills, s => Assert.InRange(float.Parse(s, System.Globalization.CultureInfo.InvariantCulture), 0f, 25f));
            Assert.Same(tame.gameObject, player.GetHoverObject());
            Input.Tap(KeyCode.K);
            Engine.Run(2);
            Assert.True(TameWindow.IsOpen);
            string[] texts = Jotunn.Managers.GUIManager.CustomGUIFront.GetComponentsInChildren<UnityEngine.UI.Text>().Select(t => t.text).ToArray();
            Assert.Contains("$enemy_wolf", texts);
            Assert.Contains("Strength", texts);
            // The second stored value appears in the window as its integer part, truncated by the
            // cast.
            Assert.Contains(((int)float.Parse(skills[1], System.Globalization.CultureInfo.InvariantCulture)).ToString(), texts);
            Assert.Contains(texts, t => t.StartsWith("Tamed from the wild, bloodline "));

            // Walked off beyond 15 m, the window closes on its own.
            player.transform.position += new Vector3(0f, 0f, -20f);
            Engine.Run(2);
            Assert.False(TameWindow.IsOpen);
        }

        /// <summary>Plugins load once per process, so the run with a riding mod is a child host with its DLL in its plugins folder.</summary>
        [Fact]
        public void ARidingModAmongThePluginsIsFoundAndItsCartHitchingNoted()
        {
            // A unique temp folder is used so that parallel or repeated runs do not share a
            // plugins directory.
            string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "riding-" + System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(root, "plugins"));
            // The mod DLL is copied from the mods folder beside the test output directory.
            System.IO.File.Copy(System.IO.Path.Combine(System.AppContext.BaseDirectory, "..", "mods", "BeastsOfBurden.dll"), System.IO.Path.Combine(root, "plugins", "BeastsOfBurden.dll"));
            var start = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            // The child host runs host.dll as host on a free port. It uses the temp folder as its
            // root and stops after 30 frames.
            foreach (string a in new[] { System.IO.Path.Combine(System.AppContext.BaseDirectory, "host.dll"), "--role", "host", "--port", Game.FreePort().ToString(), "--root", root, "--frames", "30" })
                start.ArgumentList.Add(a);
            using var process = System.Diagnostics.Process.Start(start);
            // Standard output is read to the end before waiting, so a full output pipe cannot
            // block the child from exiting.
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000));
            // Errors while deleting the temp folder are ignored, so a locked file cannot fail the
            // test.
            try { System.IO.Directory.Delete(root, true); } catch (System.Exception) { }
            Assert.Contains("Riding mod found: BeastsOfBurden 1.0.0. MidgardPlus steps aside", output);
            Assert.Contains("BeastsOfBurden 1.0.0 hitches carts to tames", output);
        }

        [Fact]
        public void ATameAnotherModAlreadySaddledIsLeftAlone()
        {
            Player player = StartMountHost("Aside");
            // The object is built inactive, with another mod's Sadle already assigned to m_saddle
            // before activation. The plugin therefore finds it in place when the tame wakes.
            GameObject go = new GameObject("Wolf");
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            go.AddComponent<CapsuleCollider>();
            go.AddComponent<Character>().m_name = "$enemy_wolf";
            go.AddComponent<MonsterAI>();
            Tameable tame = go.AddComponent<Tameable>();
            GameObject seat = new GameObject("OtherModSaddle");
            seat.transform.SetParent(go.transform, false);
            Sadle theirs = seat.AddComponent<Sadle>();
            tame.m_saddle = theirs;
            go.transform.position = player.transform.position + new Vector3(3f, 0f, 0f);
            go.SetActive(true);
            Engine.Run(2);

            Assert.Same(theirs, tame.m_saddle);
            // MidgardPlus must neither replace the existing saddle nor add its own MP_Saddle
            // child, and it logs that it is stepping aside.
            Assert.Null(tame.GetComponentsInChildren<Sadle>(true).FirstOrDefault(s => s.gameObject.name == "MP_Saddle"));
            Assert.Contains(game.Logs, l => l.Contains("Wolf already has a saddle from another mod, so MidgardPlus leaves its riding alone."));
        }
    }
}
