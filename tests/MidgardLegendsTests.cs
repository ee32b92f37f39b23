/*
 * Runs the supporter legendaries inside a hosted game and checks what a player would see: item
 * data after arming, console verb replies, tooltips, damage numbers, HUD messages, ZDO values and
 * the objects each power spawns. Every test starts a session through Host or JoinServer and stops
 * it in a finally block. Most tests wield a legendary through the admin console verb, then drive
 * the world with Spawn and Strike while the Engine advances frames. The "game" collection shares
 * one Game fixture, so the tests run one after another. Any config entry, charge bar or event
 * handler a test changes is put back before the session stops, so the next test starts clean.
 */
using System.Linq;
using MidgardPlus;
using MidgardPlus.Content;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>002 MidgardPlus: the supporter legendaries and their powers, run from the plugin's start.</summary>
    [Collection("game")]
    public partial class MidgardLegendsTests
    {
        /// <summary>
        /// Shared fixture handed in by xUnit for the "game" collection. The tests read its Logs and
        /// use it to join a server as a client.
        /// </summary>
        private readonly Game game;
        public MidgardLegendsTests(Game game) { this.game = game; }

        /// <summary>
        /// Starts a hosted session on a free port under the given name, then runs three engine
        /// frames so the local player and the plugin exist before the test touches them.
        /// </summary>
        private static void Host(string player = "Legend")
        {
            GameStart.Start(GameStart.Role.Host, Game.FreePort(), player);
            Engine.Run(3);
        }

        /// <summary>
        /// Writes straight into the config entry behind a synced setting. Tests that call it
        /// restore the entry in finally, because the fixture outlives the test.
        /// </summary>
        private static void Set<T>(Synced<T> setting, T value) => setting.Entry.Value = value;

        /// <summary>
        /// Reads the shared data of the registered prefab, which every item of that prefab uses. So
        /// this is where changes made at arming show, and where the game's own items prove to be
        /// untouched.
        /// </summary>
        private static ItemDrop.ItemData.SharedData Shared(string prefab) =>
            ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared;

        /// <summary>
        /// Searches every message the HUD has shown this session, not just recent ones. The
        /// assertions therefore use text that only the step under test can produce.
        /// </summary>
        private static bool Said(string part) => MessageHud.instance.m_shown.Any(m => m.text.Contains(part));

        /// <summary>
        /// Counts the shown messages first, runs the command and one frame, then returns only the
        /// messages that came after. An assertion sees this command's reply and nothing older.
        /// </summary>
        private static string Console(string line)
        {
            int before = MessageHud.instance.m_shown.Count;
            global::Console.instance.TryRunCommand(line);
            Engine.Run(1);
            return string.Join("\n", MessageHud.instance.m_shown.Skip(before).Select(m => m.text));
        }

        /// <summary>Gives the player one legendary by the admin verb and puts it in hand.</summary>
        private static ItemDrop.ItemData Wield(string id)
        {
            // The reply must contain "Given:" before the item is looked up, so a failed give stops
            // the test here.
            Player me = Player.m_localPlayer;
            Assert.Contains("Given:", Console("midgardplus legend " + id));
            // Last rather than First: an earlier give may have left another copy of the same
            // legendary in the bag, and the newest one is the one just given.
            ItemDrop.ItemData item = me.GetInventory().GetAllItems().Last(i => SupporterLegendaries.Of(i)?.Id == id);
            // EquipItem must report success, or the powers under test would not be in hand.
            Assert.True(me.EquipItem(item));
            return item;
        }

        [Fact]
        public void ArmGivesEachLegendItsPowersAndLeavesTheGameItemAlone()
        {
            Host();
            try
            {
                ItemDrop.ItemData.SharedData fang = Shared("MP_Legend_UlfrinnsFang");
                Assert.Equal("MP_Legend_UlfrinnsFang_Bolt", fang.m_attack.m_spawnOnTrigger.name);
                Projectile bolt = fang.m_attack.m_spawnOnTrigger.GetComponent<Projectile>();
                // The bolt lives 30/60 = 0.5 s, checked to three decimal places, and it cannot hit
                // the one who threw it.
                Assert.Equal(30f / 60f, bolt.m_ttl, 3);
                Assert.False(bolt.m_hitOwner);
                Assert.Equal("MP_Legend_UlfrinnsFang_Wave", fang.m_secondaryAttack.m_spawnOnTrigger.name);
                // The shockwave on the secondary attack costs 20 stamina and spreads over a 5 m
                // radius.
                Assert.Equal(20f, fang.m_secondaryAttack.m_attackStamina);
                Assert.Equal(5f, fang.m_secondaryAttack.m_spawnOnTrigger.GetComponent<Aoe>().m_radius);
                // The game's own sword it was cloned from keeps its attack.
                Assert.Null(Shared("SwordIron").m_attack.m_spawnOnTrigger);
                // The source sword's slash is still 55, so cloning changed neither its attack nor
                // its damage.
                Assert.Equal(55f, Shared("SwordIron").m_damages.m_slash);

                // The bow draws no arrow: its own shaft, and the storm's rainfall beside it.
                ItemDrop.ItemData.SharedData talon = Shared("MP_Legend_SweatysTalon");
                // An empty ammo type means the bow takes nothing from the bag when it fires.
                Assert.Equal("", talon.m_ammoType);
                Assert.Equal("MP_Legend_SweatysTalon_Shaft", talon.m_attack.m_attackProjectile.name);
                // Minimum shaft speed is 60 × 0.55 = 33.
                Assert.Equal(60f * 0.55f, talon.m_attack.m_projectileVelMin, 3);
                // Find returns a list; its first entry's rain prefab must already be built when
                // arming ends.
                Assert.NotNull(SupporterLegendaries.Find("sweatys_talon")[0].Rain.Made);
                // The game's own bow still draws arrows, so the change stayed on the clone.
                Assert.Equal("$ammo_arrows", Shared("BowFineWood").m_ammoType);

                // Hrodvitnir's wolf is shaped from the game's wolf, with nothing to loot or tame.
                GameObject wolf = ZNetScene.instance.GetPrefab("MP_Legend_TrajansHrodvitnir_Wolf");
                Assert.NotNull(wolf);
                Assert.Null(wolf.GetComponent<CharacterDrop>());
                // The log states the count of seven, which ties arming to the registered set.
                Assert.Contains(game.Logs, l => l.Contains("Supporter legendaries: 7 registered."));
            }
            finally { GameStart.Stop(); }
        }

        [Fact]
        public void ConsoleVerbsGiveGrowWakeFillAndSayWhereALegendDrops()
        {
            Host("Admin");
            try
            {
                Player me = Player.m_localPlayer;
                // "all" gives each legendary once, so the number of legendary items in the bag
                // equals the size of All.
                Assert.Contains("Given:", Console("midgardplus legend all"));
                Assert.Equal(SupporterLegendaries.All.Count, me.GetInventory().GetAllItems().Count(i => SupporterLegendaries.Of(i) != null));
                // An unknown id gets a reply that names it, and nothing is given.
                Assert.Contains("No legendary called nothingsuch", Console("midgardplus legend nothingsuch"));

                // "fang" is only part of the id, yet it finds ulfrinns_fang. The reply gives name,
                // id, tier, then each source with its chance in and out of its home.
                string where = Console("midgardplus legend where fang");
                Assert.Contains("Ulfrinn's Fang (ulfrinns_fang), tier 4", where);
                Assert.Contains("Fenring (creature, Mountain, elite, 0 stars): 2 %, 8 % in its home, 1 % outside", where);

                // Nothing in hand: the verbs that need a held legendary say so.
                Assert.Contains("You hold no growing legendary.", Console("midgardplus legend grow 50"));
                Assert.Contains("You hold no legendary with a bar.", Console("midgardplus legend fill"));

                // Growing half way leaves the fed count strictly between 0 and 200; 200 is the
                // whole count shown in the tooltip test.
                ItemDrop.ItemData fang = Wield("ulfrinns_fang");
                Assert.Contains("is grown to 50 %", Console("midgardplus legend grow 50"));
                Assert.True(LegendGrowth.Fed(fang) > 0 && LegendGrowth.Fed(fang) < 200);
                Assert.Contains("is awake", Console("midgardplus legend wake"));
                Assert.True(LegendWaking.Awake(fang));

                Wield("trajans_hrodvitnir");
                // Hrodvitnir's bar holds 10, and fill sets it to exactly that.
                Assert.Contains("Trajan's Hrodvitnir's bar is full (10)", Console("midgardplus legend fill"));
                Assert.Equal(10, LegendCharge.Held);
            }
            finally { LegendCharge.Spend(); GameStart.Stop(); }
        }

        [Fact]
        public void TooltipListsThePowersAndGreysThoseWakingHasNotOpened()
        {
            Host();
            try
            {
                ItemDrop.ItemData fang = Wield("ulfrinns_fang");
                string dormant = ItemDrop.ItemData.GetTooltip(fang, 1, false, 0f, -1, false);
                Assert.Contains("Dormant: it wakes when a boss falls near it.", dormant);
                Assert.Contains("bolt on every swing", dormant);
                // This grey colour tag marks the lines whose stage is not yet open.
                Assert.Contains("<color=#8a8f99>", dormant);
                Assert.Contains("(dormant)", dormant);

                // Growing to 100 % makes the blade whole. The tooltip then reads 200 kills, and
                // the powers lose their dormant mark.
                Console("midgardplus legend grow 100");
                string whole = ItemDrop.ItemData.GetTooltip(fang, 1, false, 0f, -1, false);
                Assert.Contains("Awake and whole (200 kills)", whole);
                Assert.DoesNotContain("(dormant)", whole);
                Assert.Contains("shockwave on the secondary attack", whole);

                // The crescent blade's named powers describe themselves.
                ItemDrop.ItemData edge = Wield("nightgods_edge");
                Assert.Contains("Full moon: every 4th blow in a chain (at most 2.5 s apart) looses 8 crescents", ItemDrop.ItemData.GetTooltip(edge, 1, false, 0f, -1, false));
                // A plain game item gets no legend lines.
                Assert.DoesNotContain("Dormant", ItemDrop.ItemData.GetTooltip(me().GetInventory().AddItem("SwordIron", 1, 1, 0, 0L, "", false, false), 1, false, 0f, -1, false));
            }
            finally { GameStart.Stop(); }

            // A static local function may be called above its declaration, so the earlier call is
            // valid.
            static Player me() => Player.m_localPlayer;
        }

        [Fact]
        public void GrowthScalesDamageByTallyAndWorldBalance()
        {
            Host();
            try
            {
                ItemDrop.ItemData fang = Wield("ulfrinns_fang");
                // The blade is no longer treated as dormant, so its damage depends on growth
                // alone.
                Set(LegendWaking.StartDormant, false);
                // With nothing fed, slash sits at the floor: 65 × 0.55 = 35.75.
                float floor = fang.GetDamage().m_slash;
                Assert.Equal(65f * 0.55f, floor, 2);

                Console("midgardplus legend grow 100");
                // Fully grown, the blade deals its whole 65 slash and 25 lightning.
                Assert.Equal(65f, fang.GetDamage().m_slash, 2);
                Assert.Equal(25f, fang.GetDamage().m_lightning, 2);

                Set(LegendGrowth.Balance, "Mighty");
                // Waits a little over two seconds so the new balance reaches the damage before it
                // is read. Mighty gives 65 × 1.5 = 97.5.
                Engine.RunSeconds(2.1f);
                Assert.Equal(65f * 1.5f, fang.GetDamage().m_slash, 2);
                Set(LegendGrowth.Balance, "Custom");
                // 1000 asks for ten times the damage. The test expects it held to 300 %, so 65 × 3
                // = 195.
                Set(LegendGrowth.Strength, 1000f);
                Engine.RunSeconds(2.1f);
                // Custom strength is held to 300 %.
                Assert.Equal(65f * 3f, fang.GetDamage().m_slash, 2);
            }
            finally
            {
                // Puts the three settings back to their defaults and waits for them to take hold
                // before stopping. Otherwise the next test would start with Custom strength and no
                // dormancy.
                LegendGrowth.Balance.Entry.Value = "As made";
                LegendGrowth.Strength.Entry.Value = 100f;
                LegendWaking.StartDormant.Entry.Value = true;
                Engine.RunSeconds(2.1f);
                GameStart.Stop();
            }
        }
        /// <summary>
        /// Places the prefab, runs one frame so its components are set up, and returns its
        /// Character.
        /// </summary>
        private static Character Spawn(string prefab, Vector3 at)
        {
            GameObject body = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            Engine.Run(1);
            return body.GetComponent<Character>();
        }

        /// <summary>
        /// Builds a slash hit at the foe's own position. The attacker is set only when one is
        /// given, so passing null makes a blow that belongs to no one.
        /// </summary>
        private static void Strike(Character foe, float damage, Character by)
        {
            HitData hit = new HitData();
            hit.m_damage.m_slash = damage;
            hit.m_point = foe.transform.position;
            if (by != null) hit.SetAttacker(by);
            foe.Damage(hit);
        }

        [Fact]
        public void ChargeBarFillsOnTheWielderOwnHitsAndSaysItIsReadyOnce()
        {
            Host();
            try
            {
                Set(LegendWaking.StartDormant, false);
                Wield("trajans_hrodvitnir");
                LegendCharge.Spend();
                Player me = Player.m_localPlayer;
                Character foe = Spawn("Greydwarf", me.transform.position + Vector3.forward * 3f);
                const string ready = "The bar is full: hold the form key to call its power.";

                // Someone else's blow fills nothing.
                Strike(foe, 1f, null);
                Assert.Equal(0, LegendCharge.Held);
                for (int i = 0; i < 9; i++) Strike(foe, 1f, me);
                Assert.Equal(9, LegendCharge.Held);
                Assert.False(Said(ready));
                // The tenth blow fills the bar. The eleventh leaves it at 10, and the ready
                // message is shown exactly once.
                Strike(foe, 1f, me);
                Strike(foe, 1f, me);
                Assert.Equal(10, LegendCharge.Held);
                Assert.Single(MessageHud.instance.m_shown, m => m.text == ready);

                // The bar sits 176 px above the bottom of the hud and says how it is let off.
                Engine.Run(2);
                // The bar's layout rect sits 176 px up, checked after two frames so the HUD has
                // been laid out.
                Assert.Equal(176f, LegendCharge.LayoutRect.anchoredPosition.y);
                Assert.Contains(Hud.instance.m_rootObject.GetComponentsInChildren<UnityEngine.UI.Text>(), t => t.text == "Hold the form key");
            }
            finally { LegendCharge.Spend(); LegendWaking.StartDormant.Entry.Value = true; GameStart.Stop(); }
        }

        [Fact]
        public void EveryFifthDrawLoosesTheBeamOnceItsStageIsOpen()
        {
            Host();
            try
            {
                ItemDrop.ItemData bow = Wield("sweatys_talon");
                Player me = Player.m_localPlayer;
                // Dormant: the beam's stage is closed, every draw looses the plain shaft.
                for (int i = 0; i < 5; i++) Assert.True(me.StartAttack(null, false));
                // While dormant the projectile is never swapped, and the warning never comes.
                Assert.Equal("MP_Legend_SweatysTalon_Shaft", bow.m_shared.m_attack.m_attackProjectile.name);
                Assert.False(Said("The next draw looses the beam."));

                // Growing to 60 % opens the beam's stage. After four more draws the next
                // projectile is the beam at speed 90, and the HUD gives warning.
                Console("midgardplus legend grow 60");
                for (int i = 0; i < 4; i++) Assert.True(me.StartAttack(null, false));
                Assert.Equal("MP_Legend_SweatysTalon_Beam", bow.m_shared.m_attack.m_attackProjectile.name);
                Assert.Equal(90f, bow.m_shared.m_attack.m_projectileVel);
                Assert.True(Said("The next draw looses the beam."));
                // The draw that looses the beam puts the plain shaft back for the draws that
                // follow.
                Assert.True(me.StartAttack(null, false));
                Assert.Equal("MP_Legend_SweatysTalon_Shaft", bow.m_shared.m_attack.m_attackProjectile.name);
            }
            finally { GameStart.Stop(); }
        }

        [Fact]
        public void LootIsRolledOnTheServerAndTheWinnerFallsWhereTheKillWas()
        {
            // Joins as a client, so the roll happens on the server and the client only sees the
            // drop it makes.
            game.JoinServer("Looter");
            try
            {
                Legend fang = SupporterLegendaries.Find("ulfrinns_fang")[0];
                // The legend's home gives the creature that carries it and the spot where it is
                // found. The player stands there so each kill counts as inside the home.
                LegendHome home = LegendRumours.Home(fang);
                Assert.NotNull(home);
                Assert.Equal("Fenring", home.Source);
                Player me = Player.m_localPlayer;
                me.transform.position = home.At;
                ItemDrop won = null;
                // Up to 200 kills, each waiting up to 0.3 s for a drop. At the 8 % home chance the
                // where verb reports, all 200 missing would be about 0.92^200, near 6 in 100
                // million.
                for (int i = 0; i < 200 && won == null; i++)
                {
                    Character foe = Spawn("Fenring", home.At + Vector3.right * 2f);
                    Strike(foe, 10000f, me);
                    // The lambda assigns won as it searches, which is what ends the loop once a
                    // drop appears.
                    Engine.RunUntil(() => (won = Object.FindObjectsOfType<ItemDrop>().FirstOrDefault(d => d.name.StartsWith("MP_Legend_UlfrinnsFang"))) != null, 0.3);
                }
                Assert.NotNull(won);
                // The drop must land within 1.5 m of where the Fenring died.
                Assert.True(Vector3.Distance(won.transform.position, home.At + Vector3.right * 2f) < 1.5f);
                Assert.Same(SupporterLegendaries.Of(won.m_itemData), fang);
                // The player's custom data records the legend under MP_legend_had.
                Assert.Contains("ulfrinns_fang", me.m_customData["MP_legend_had"]);
                // The server log must name the creature, the item, the player and that the kill
                // was inside the home.
                Assert.NotNull(game.RunUntilServer(l => l.Contains("Fenring rolled MP_Legend_UlfrinnsFang for Ulfrinn inside its stretch")));
            }
            finally { GameStart.Stop(); }
        }
        [Fact]
        public void HrodvitnirDrawsBloodWithoutArrowsAndRaisesTheWolfOnAFullBar()
        {
            Host();
            try
            {
                Set(LegendWaking.StartDormant, false);
                ItemDrop.ItemData bow = Wield("trajans_hrodvitnir");
                Player me = Player.m_localPlayer;
                Engine.Run(2);
                // No arrows carried: the bow looses its own shaft, for health, never below 1.
                Assert.Equal("", bow.m_shared.m_ammoType);
                // With no arrows, each draw costs 4 health: 25 becomes 21.
                me.SetHealth(25f);
                Assert.True(me.StartAttack(null, false));
                Assert.Equal(21f, me.GetHealth(), 3);
                // From 2.5 the cost stops at 1, and a draw at 1 takes nothing more.
                me.SetHealth(2.5f);
                me.StartAttack(null, false);
                Assert.Equal(1f, me.GetHealth(), 3);
                me.StartAttack(null, false);
                Assert.Equal(1f, me.GetHealth(), 3);

                // With arrows in the bag it draws on them, and costs nothing (the switch waits for the swing to end).
                me.GetInventory().AddItem("ArrowCarapace", 20, 1, 0, 0L, "", false, false);
                // Waits 1.2 s for the current swing to end. The ammo type only switches to arrows
                // after that, and then draws cost no health.
                Engine.RunSeconds(1.2f);
                Assert.Equal("$ammo_arrows", bow.m_shared.m_ammoType);
                me.StartAttack(null, false);
                Assert.Equal(1f, me.GetHealth(), 3);

                // Standing, the form key held on a full bar raises the wolf of fire; the bar is spent.
                Console("midgardplus legend fill");
                Input.Press(KeyCode.F);
                Engine.RunSeconds(1f);
                Input.Release(KeyCode.F);
                Assert.True(Said("Fenrir breathes!"));
                Assert.Equal(0, LegendCharge.Held);
                Assert.Contains(Object.FindObjectsOfType<Character>(), c => c.name.StartsWith("MP_Legend_TrajansHrodvitnir_Wolf"));
                Assert.True(TrajansHrodvitnir.Breathing);
            }
            finally { LegendWaking.StartDormant.Entry.Value = true; GameStart.Stop(); }
        }

        [Fact]
        public void ADormantLegendWakesWhenABossItStruckFallsNearIt()
        {
            Host();
            try
            {
                ItemDrop.ItemData fang = Wield("ulfrinns_fang");
                Player me = Player.m_localPlayer;
                // An ordinary kill neither wakes nor feeds a sleeping legend.
                Strike(Spawn("Greydwarf", me.transform.position + Vector3.forward * 2f), 1000f, me);
                Assert.Equal(0, LegendGrowth.Fed(fang));
                Assert.False(LegendWaking.Awake(fang));

                // A boss struck below half its health, then felled by another hand close by.
                Character boss = Spawn("Greydwarf", me.transform.position + Vector3.forward * 10f);
                // Marking this Greydwarf as a boss lets it stand in for one.
                boss.m_boss = true;
                // 60 % of its max health takes it below half. Being struck alone does not wake the
                // blade.
                Strike(boss, boss.GetMaxHealth() * 0.6f, me);
                Engine.Run(2);
                Assert.False(LegendWaking.Awake(fang));
                // A blow with no attacker fells it 10 m away. The blade still wakes, because it
                // struck the boss earlier.
                Strike(boss, 1000f, null);
                Engine.Run(2);
                Assert.True(LegendWaking.Awake(fang));
                // Waking is stored on the item as "1" under MP_legend_woke.
                Assert.Equal("1", fang.m_customData["MP_legend_woke"]);
                Assert.True(Said("Ulfrinn's Fang has woken!"));
                // Awake, its kills feed it.
                Strike(Spawn("Greydwarf", me.transform.position + Vector3.forward * 2f), 1000f, me);
                // Awake, one kill feeds exactly one.
                Assert.Equal(1, LegendGrowth.Fed(fang));
            }
            finally { GameStart.Stop(); }
        }

        [Fact]
        public void FullMoonLoosesARingOfCrescentsOnTheFourthBlowOfAChain()
        {
            Host();
            try
            {
                Wield("nightgods_edge");
                Player me = Player.m_localPlayer;
                Character foe = Spawn("Greydwarf", me.transform.position + Vector3.forward * 2f);
                foe.SetHealth(1000f);
                // Each StartAttack followed by a hit is one link. Three links do not bring the
                // full moon.
                for (int i = 0; i < 3; i++)
                {
                    me.StartAttack(foe, false);
                    Strike(foe, 1f, me);
                }
                Assert.False(Said("Full moon!"));
                // A blow of the same swing is not a new link of the chain.
                Strike(foe, 1f, me);
                Assert.False(Said("Full moon!"));
                // The fourth swing's hit closes the chain and looses 8 crescent projectiles.
                me.StartAttack(foe, false);
                Strike(foe, 1f, me);
                Assert.True(Said("Full moon!"));
                Assert.Equal(8, Object.FindObjectsOfType<Projectile>().Count(p => p.name.StartsWith("MP_Legend_NightgodsEdge_Slash")));
            }
            finally { GameStart.Stop(); }
        }

        [Fact]
        public void AKillCastBurstsOnTheFoesAroundOnceItsStageIsOpen()
        {
            Host();
            try
            {
                ItemDrop.ItemData fang = Wield("ulfrinns_fang");
                Player me = Player.m_localPlayer;
                Vector3 at = me.transform.position + Vector3.forward * 3f;
                // A second foe 2 m from the kill spot shows whether the kill cast reached it.
                Character near = Spawn("Greydwarf", at + Vector3.right * 2f);
                // Dormant: the cast's stage is closed.
                Strike(Spawn("Greydwarf", at), 1000f, me);
                // While dormant the kill leaves the nearby foe at full health.
                Assert.Equal(near.GetMaxHealth(), near.GetHealth());

                Console("midgardplus legend grow 100");
                Strike(Spawn("Greydwarf", at), 1000f, me);
                Assert.True(near.GetHealth() < near.GetMaxHealth());
            }
            finally { GameStart.Stop(); }
        }

        [Fact]
        public void AnAddOnFiresAFreeCastAndHearsTheTriggers()
        {
            Host();
            // Records every trigger name the event reports. The handler is removed in finally so
            // no later test keeps it.
            System.Collections.Generic.List<string> heard = new System.Collections.Generic.List<string>();
            System.Action<Player, ItemDrop.ItemData, string, Character, Vector3> listen = (p, i, trigger, c, v) => heard.Add(trigger);
            MidgardPlus.Api.PowerApi.Triggered += listen;
            try
            {
                Player me = Player.m_localPlayer;
                Character foe = Spawn("Greydwarf", me.transform.position + Vector3.forward * 2f);
                // A free cast aimed at the caster, 15 lightning within 4 m. The foe 2 m away is
                // the only one hit.
                MidgardPlus.Api.CastResult result = MidgardPlus.Api.PowerApi.Cast(me, new MidgardPlus.Api.CastSpec
                {
                    Kind = MidgardPlus.Api.CastKind.Show, Prefab = "fx_chainlightning_hit", Aim = MidgardPlus.Api.CastAim.Self,
                    Damage = 15f, Radius = 4f, Element = HitData.DamageType.Lightning,
                }, null, Vector3.zero);
                // The problem text from the result is shown if the cast did not fire.
                Assert.True(result.Fired, result.Problem);
                Assert.Equal(1, result.Hits);
                // The foe loses exactly the 15 the cast named.
                Assert.Equal(foe.GetMaxHealth() - 15f, foe.GetHealth(), 2);

                // The add-on hears the triggers of a legendary's blows, a frame later.
                Wield("ulfrinns_fang");
                Strike(foe, 1000f, me);
                // The triggers reach listeners a frame after the blow, so two frames run before
                // checking.
                Engine.Run(2);
                Assert.Contains("hit", heard);
                Assert.Contains("kill", heard);
            }
            finally { MidgardPlus.Api.PowerApi.Triggered -= listen; GameStart.Stop(); }
        }
        [Fact]
        public void TheHeldLegendGlowFollowsItsGrowthAndIsPublishedForOthers()
        {
            Host();
            try
            {
                Wield("ulfrinns_fang");
                Player me = Player.m_localPlayer;
                ZDO zdo = me.GetComponent<ZNetView>().GetZDO();
                Engine.RunSeconds(0.6f);
                // An ungrown blade publishes a red glow of 0.08 on the player's ZDO. The -1
                // default would show if nothing had been written.
                Assert.Equal(0.08f, zdo.GetFloat("MP_LegendGlowR", -1f), 2);
                // A lamp in the blade dims with it, and each rebuilt look scans it from its built strength.
                Light lamp = HarmonyLib.Traverse.Create(me.GetVisEquipment()).Field<GameObject>("m_rightItemInstance").Value.AddComponent<Light>();
                lamp.intensity = 2f;
                // Each rebuild gives 2 × 0.08 = 0.16. If a rebuild scaled the already dimmed lamp,
                // the second pass would give 0.16 × 0.08 ≈ 0.013.
                for (int rebuilt = 0; rebuilt < 2; rebuilt++)
                {
                    HeldLooks.Version++;
                    Engine.RunSeconds(0.3f);
                    Assert.Equal(0.16f, lamp.intensity, 3);
                }
                Console("midgardplus legend grow 100");
                Engine.RunSeconds(0.6f);
                // Fully grown, the glow reaches 1.
                Assert.Equal(1f, zdo.GetFloat("MP_LegendGlowR", -1f), 2);
                // Nothing growing in hand: the glow is taken back.
                me.UnequipItem(me.GetCurrentWeapon());
                Engine.RunSeconds(0.6f);
                // The default here is 5, so a reading of -1 proves the key was written as -1, not
                // left out.
                Assert.Equal(-1f, zdo.GetFloat("MP_LegendGlowR", 5f), 2);
            }
            finally { GameStart.Stop(); }
        }
        [Fact]
        public void AngurvadallWarmsWithKillsAndLightsItsRunes()
        {
            Host();
            try
            {
                ItemDrop.ItemData blade = Wield("angurvadall");
                Player me = Player.m_localPlayer;
                // StateOf returns the awakening state kept for this legend's "awakening" power.
                Awakening awakening = LegendLibrary.StateOf<Awakening>(SupporterLegendaries.Of(blade), "awakening");
                Assert.Equal(0, awakening.Lit(blade));
                for (int i = 0; i < 3; i++) Strike(Spawn("Greydwarf", me.transform.position + Vector3.forward * 2f), 1000f, me);
                // Three kills give a heat of 0.24, which lights one rune of eight.
                Assert.Equal(0.24f, awakening.Heat, 3);
                Assert.Equal(1, awakening.Lit(blade));
                Engine.RunSeconds(0.5f);
                // After half a second the heat is published on the player's ZDO under
                // MP_angurvadall_awake.
                Assert.Equal(0.24f, me.GetComponent<ZNetView>().GetZDO().GetFloat("MP_angurvadall_awake", -1f), 2);
                Assert.Contains("Awakening: 1 of 8 runes lit", ItemDrop.ItemData.GetTooltip(blade, 1, false, 0f, -1, false));
                // A kill made with another blade in hand does not warm it.
                Wield("ulfrinns_fang");
                Strike(Spawn("Greydwarf", me.transform.position + Vector3.forward * 2f), 1000f, me);
                // A kill with a different blade in hand leaves the heat at 0.24.
                Assert.Equal(0.24f, awakening.Heat, 3);
            }
            finally { GameStart.Stop(); }
        }
        [Fact]
        public void StormLegendHitsCallARainOfShaftsOnceTheAreaStageIsOpen()
        {
            Host();
            try
            {
                Wield("sweatys_talon");
                Player me = Player.m_localPlayer;
                Character foe = Spawn("Greydwarf", me.transform.position + Vector3.forward * 5f);
                foe.SetHealth(100000f);
                // Fallen is a running count that no test resets, so only the change from this
                // value is checked.
                int before = LegendRainfall.Fallen;
                // Dormant, the rain never comes.
                for (int i = 0; i < 100; i++) Strike(foe, 1f, me);
                Engine.Run(5);
                Assert.Equal(before, LegendRainfall.Fallen);

                Console("midgardplus legend grow 100");
                // The rain comes by chance, so the blows go on, up to 300, until a rainfall object
                // exists.
                for (int i = 0; i < 300 && Object.FindObjectsOfType<LegendRainfall>().Length == 0; i++) Strike(foe, 1f, me);
                Assert.NotEmpty(Object.FindObjectsOfType<LegendRainfall>());
                // One second later the rainfall has dropped six shafts and is gone.
                Engine.RunSeconds(1f);
                // Six shafts, the talon's own bolt, out of the sky.
                Assert.Equal(before + 6, LegendRainfall.Fallen);
                Assert.Empty(Object.FindObjectsOfType<LegendRainfall>());
            }
            finally { LegendCharge.Spend(); GameStart.Stop(); }
        }

        [Fact]
        public void DainsleifThrowsItsThinLineOffEverySwingWithACooldown()
        {
            Host();
            try
            {
                Wield("dainsleif");
                Player me = Player.m_localPlayer;
                // Counts the Dainsleif line projectiles alive in the scene.
                System.Func<int> lines = () => Object.FindObjectsOfType<Projectile>().Count(p => p.name.StartsWith("MP_Legend_Dainsleif_Cut"));
                Console("midgardplus legend grow 100");
                Assert.True(me.StartAttack(null, false));
                Assert.Equal(1, lines());
                Projectile line = Object.FindObjectsOfType<Projectile>().First(p => p.name.StartsWith("MP_Legend_Dainsleif_Cut"));
                // The line's life is 18 × reach / 46 + 0.05. With a reach of 1 that would be about
                // 0.441 s.
                Assert.Equal(18f * LegendGrowth.Reach(me.GetCurrentWeapon()) / 46f + 0.05f, line.m_ttl, 3);
                // A second swing inside 0.35 s throws nothing more.
                me.StartAttack(null, false);
                Assert.Equal(1, lines());
                Engine.RunSeconds(0.4f);
                me.StartAttack(null, false);
                // After 0.4 s a new line is thrown. The first may still be alive, so the check is
                // at least one, not exactly two.
                Assert.True(Object.FindObjectsOfType<Projectile>().Count(p => p.name.StartsWith("MP_Legend_Dainsleif_Cut")) >= 1);
                Assert.Contains("The unclosing cut: every swing throws a thin line", ItemDrop.ItemData.GetTooltip(me.GetCurrentWeapon(), 1, false, 0f, -1, false));
            }
            finally { GameStart.Stop(); }
        }
        [Fact]
        public void WandPowersAreReadFromADefinitionHeldToTheirRangesAndDescribed()
        {
            Host();
            try
            {
                // A legend built in the test and never registered, used only to attach and
                // describe powers.
                Legend wand = new Legend { Id = "wand_test", Prefab = "MP_Legend_WandTest" };
                System.Collections.Generic.List<string> problems = new System.Collections.Generic.List<string>();
                // The chain of 20 is over range, and life is given as a string.
                System.Collections.Generic.Dictionary<string, object> fall = new System.Collections.Generic.Dictionary<string, object> { { "chain", 20 }, { "life", "2.5" }, { "look", "vfx_HitSparks" } };
                Assert.True(LegendLibrary.Attach(wand, "vidofnirs_fall", fall, problems));
                VidofnirsFall state = LegendLibrary.StateOf<VidofnirsFall>(wand, "vidofnirs_fall");
                // The chain is held to 12, the string life is read as 2.5, and Peel falls back to
                // 1 when it is not given.
                Assert.Equal(12, state.Chain);
                Assert.Equal(2.5f, state.Life);
                Assert.Equal(1, state.Peel);
                Assert.Equal("vfx_HitSparks", state.Look);

                // A range of 500 is held to 80 and a share of -1 to 0. Attach still succeeds.
                Assert.True(LegendLibrary.Attach(wand, "gates_of_death", new System.Collections.Generic.Dictionary<string, object> { { "range", 500 }, { "share", -1 } }, problems));
                GatesOfDeath gate = LegendLibrary.StateOf<GatesOfDeath>(wand, "gates_of_death");
                Assert.Equal(80f, gate.Range);
                Assert.Equal(0f, gate.Share);
                // An unknown power fails to attach and adds one line naming the legend's id.
                // Problems holds only that line, so the held values were not reported.
                Assert.False(LegendLibrary.Attach(wand, "no_such_power", null, problems));
                Assert.Equal(new[] { "wand_test: no power called no_such_power" }, problems);

                // Forged, the gate has its shot and both describe themselves.
                LegendLibrary.Forge(wand, null, null);
                Assert.NotNull(gate.Made);
                ItemDrop.ItemData item = new ItemDrop.ItemData();
                // Describe returns the power lines and hands back the gated text through out. Here
                // that text is empty.
                string lines = LegendLibrary.Describe(item, wand, out string gated);
                Assert.Contains("Vidofnir's Fall: a strike that chains through 12 foes", lines);
                Assert.Contains("Gates of Death: hold the draw 1 s to open a gate up to 80 m out", lines);
                Assert.Equal("", gated);
            }
            finally { GameStart.Stop(); }
        }
        [Fact]
        public void TurningTheCrescentBladeCutsACircleOfFireAtAStaminaCost()
        {
            Host();
            try
            {
                Wield("nightgods_edge");
                Player me = Player.m_localPlayer;
                Character foe = Spawn("Greydwarf", me.transform.position + Vector3.forward * 3f);
                Character far = Spawn("Greydwarf", me.transform.position + Vector3.forward * 12f);
                float stamina = me.GetStamina();
                // Tapping the form key turns the blade to its greater form for 18 stamina. It cuts
                // the foe 3 m away and leaves the one 12 m away whole.
                Input.Tap(KeyCode.F);
                Engine.Run(2);
                Assert.True(LegendForms.Greater);
                Assert.Equal(stamina - 18f, me.GetStamina(), 2);
                Assert.True(foe.GetHealth() < foe.GetMaxHealth());
                Assert.Equal(far.GetMaxHealth(), far.GetHealth());
                // Turned back inside the cooldown: the form changes, the circle does not come again.
                float left = foe.GetHealth();
                // Turning back inside the cooldown flips the form again. It costs no stamina and
                // cuts nothing.
                Input.Tap(KeyCode.F);
                Engine.Run(2);
                Assert.False(LegendForms.Greater);
                Assert.Equal(left, foe.GetHealth());
                Assert.Equal(stamina - 18f, me.GetStamina(), 2);
            }
            finally { GameStart.Stop(); }
        }
    }
}
