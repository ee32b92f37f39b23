// Tests of 002_MidgardPlus's own members (villages and sieges), run through the plugin as the
// host loads it: the faction war's verbs, capitals, war day and list; a won assault's rarity drops and the points of
// those who fought it; a stronghold's walls and its defenders' share; the siege threat that follows a base's wealth.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MidgardPlus;
using MidgardPlus.Content;
using UnityEngine;
using Xunit;

namespace Tests
{
    public partial class MidgardWorldTests
    {
        /// <summary>
        /// Faction war from peace to a threat, a capital and its loss. FactionWar.Enabled is not
        /// among the settings Villages.Dispose resets, so the finally puts it back itself.
        /// </summary>
        [Fact]
        public void TheWarVerbsTellTheThreatsAndCapitalsAndACapitalIsPinnedUntilItsVillageIsGivenAway()
        {
            using (new Villages())
            {
                Set(Factions.Enabled, true);
                Set(FactionWar.Enabled, true);
                try
                {
                    string world = Host();
                    // Every test here picks the plain village nearest the world's origin in XZ.
                    // Standing 3 m off its centre keeps the player by it while GoTo makes the
                    // ground round it.
                    Vector3 plain = Sites("MP_Village").OrderBy(p => Utils.LengthXZ(p.m_position)).First().m_position;
                    GoTo(plain + new Vector3(3f, 0f, 0f));
                    // The war and capitals verbs name a village by its centre rounded to whole
                    // metres, x then z, so the expected lines are built the same way.
                    string x = Mathf.RoundToInt(plain.x).ToString(), z = Mathf.RoundToInt(plain.z).ToString();
                    // Before any threat, each verb answers with a single peace line.
                    Assert.Equal("No village is under threat: the factions are at peace.", Run("villages war").Single());
                    Assert.Equal("No faction holds a capital.", Run("villages capitals").Single());

                    // A threat starts the war on its day.
                    Run("villages threat ashen");
                    // Six seconds of frames pass before the day is read. The war line must then
                    // carry that same day both as the war's start and as the threat's start.
                    Engine.RunSeconds(6f);
                    int today = EnvMan.instance.GetDay();
                    Assert.Equal(new[] { "The factions have been at war since day " + today + ".", x + ", " + z + ": held by the Hearthguard, threatened by the Ashen Host since day " + today + "." }, Run("villages war"));

                    // The village is the Hearthguard's capital: told, kept in the record and pinned large.
                    VillageLife.Place place = VillageLife.Near(plain, 10f);
                    // Capitals is indexed by faction number, and 1 is the Hearthguard, as the
                    // capitals answer shows. Its key comes from KeyFor on the place found within
                    // 10 m of the centre.
                    VillageLife.Capitals[1] = VillageLife.KeyFor(place);
                    Assert.Equal("Capital of the Hearthguard: the village at " + x + ", " + z + ".", Run("villages capitals").Single());
                    // After Save, the world's record holds the capital as "c|1|x,z" and the war as
                    // "w|day", and the two asserts read the file straight back.
                    VillageLife.Save();
                    Assert.Contains("c|1|" + x + "," + z, File.ReadAllLines(RecordFile(world)));
                    Assert.Contains("w|" + today, File.ReadAllLines(RecordFile(world)));
                    // The pin is only looked for after AskSoon. The wait then runs frames for up
                    // to 20 seconds until a pin with this exact label appears.
                    VillageLife.AskSoon();
                    // The label joins the village's lore name with its capital and threat notes,
                    // so a pin missing either note does not count.
                    string label = VillageLore.NameOf(plain, false) + ", capital of the Hearthguard (threatened by the Ashen Host)";
                    Assert.True(Engine.RunUntil(() => Minimap.instance.GetAllPins().Any(p => p.m_name == label), 20), "no capital pin");
                    Minimap.PinData pin = Minimap.instance.GetAllPins().Single(p => p.m_name == label);
                    // A capital's pin is Icon1 at double size. The plain village pin in the pin
                    // test is PinType.None with the MP_Village icon.
                    Assert.Equal(Minimap.PinType.Icon1, pin.m_type);
                    Assert.True(pin.m_doubleSize);
                    // KnownNear finds the known village within 10 m, and its Capital flag must
                    // agree with the pin.
                    Assert.True(VillageLife.KnownNear(plain, 10f).Capital);

                    // Given to the Ashen Host, the village falls and is nobody's capital; resolved, the war is over.
                    Assert.Equal("villages give done: the village is held by the Ashen Host at level 0.", Run("villages give ashen").Single());
                    // The fall is told through the message hud, and LastMessage reads the newest
                    // shown text.
                    Assert.Equal("the village has fallen to the Ashen Host.", LastMessage());
                    // Once the village is given away it is nobody's capital, and the verb is back
                    // to its empty answer.
                    Assert.Equal("No faction holds a capital.", Run("villages capitals").Single());
                    Run("villages resolve");
                    Engine.RunSeconds(6f);
                    // After resolve and six seconds of frames, WarDay reads -1, the value the war
                    // has when no side threatens.
                    Assert.Equal(-1, VillageLife.WarDay);
                }
                finally { Set(FactionWar.Enabled, false); }
            }
        }

        /// <summary>
        /// An assault with loot rarity on. Each wave of defenders is destroyed until the event
        /// ends, then the drop by the chest and the fighter's points in the village list are
        /// checked.
        /// </summary>
        [Fact]
        public void AWonAssaultLeavesRarityDropsBesideItsChestAndCreditsItsFighter()
        {
            using (new Villages())
            {
                Set(Oaths.Enabled, true);
                Set(Sieges.Enabled, true);
                Set(SettlementSiege.Assaults, true);
                // With AshenShare at 100, the plain village starts held by the Ashen Host (the
                // horn test lists it so), so the Hearthguard's sworn fighter has a village to
                // assault.
                Set(SettlementSiege.AshenShare, 100);
                Set(Factions.Enabled, true);
                Set(FactionWar.Enabled, true);
                Set(LootRarity.Enabled, true);
                // The frame length is saved so finally can put it back after the waves are run at
                // quarter-second frames.
                float frame = Engine.FrameSeconds;
                try
                {
                    Host();
                    Vector3 plain = Sites("MP_Village").OrderBy(p => Utils.LengthXZ(p.m_position)).First().m_position;
                    GoTo(plain + new Vector3(3f, 0f, 0f));
                    Run("villages list");
                    // The oath to side 1 is what an assault call needs from the player. Call then
                    // starts the assault on the village the player stands by.
                    Oaths.Swear(1);
                    SettlementSiege.Call();
                    // Quarter-second frames bring each wave inside its 20-second wait.
                    Engine.FrameSeconds = 0.25f;
                    for (int wave = 1; wave <= 3; wave++)
                    {
                        // w copies the loop counter so each wait's lambda reads its own wave
                        // number.
                        int w = wave;
                        Assert.True(Engine.RunUntil(() => game.Logs.Any(l => l.Contains("Defenders wave " + w + " at the village at " + Mathf.RoundToInt(plain.x))), 20), "no wave " + w);
                        // Destroying every Ashen Host character clears the wave, and ToList takes
                        // the set before any are destroyed.
                        foreach (Character c in UnityEngine.Object.FindObjectsOfType<Character>().Where(c => c.m_group == "MP_AshenHost").ToList()) ZNetScene.instance.Destroy(c.gameObject);
                    }
                    // The event ends after the third wave is down. The won line then carries
                    // "rarity drops left" besides the chest.
                    Assert.True(Engine.RunUntil(() => RandEventSystem.instance.GetCurrentRandomEvent() == null, 20), "the assault did not end");
                    Assert.Contains(game.Logs, l => l.Contains("was won by the Hearthguard: 1 fighter(s), chest left, rarity drops left"));
                    // A level 0 village: one thing of the next loot tier up, on the ground by the chest.
                    Container chest = UnityEngine.Object.FindObjectsOfType<Container>().Single(c => Utils.DistanceXZ(c.transform.position, plain) < 10f);
                    // Exactly one item lies within 2 m of the chest. For a level 0 village it is
                    // bronze, the tier above the village's own.
                    ItemDrop drop = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Single(d => Vector3.Distance(d.transform.position, chest.transform.position) < 2f);
                    Assert.Equal("$item_bronze", drop.m_itemData.m_shared.m_name);
                    // With the war kept, the taking is told by the war, and the fighter's points reach the village list.
                    Assert.Contains(MessageHud.instance.m_shown, m => m.text == "the village is free again.");
                    VillageLife.AskSoon();
                    // The null-conditional lets the wait go on while the village is still unknown.
                    // Mine, the player's points there, must reach 2 after one won assault.
                    Assert.True(Engine.RunUntil(() => VillageLife.KnownNear(plain, 10f)?.Mine == 2f, 10), "the fighter's points were not listed");
                }
                finally
                {
                    // The frame length and the settings Villages.Dispose does not reset are put
                    // back here. Sieges.Enabled is set off both here and in Dispose.
                    Engine.FrameSeconds = frame;
                    Set(Oaths.Enabled, false);
                    Set(Sieges.Enabled, false);
                    Set(FactionWar.Enabled, false);
                    Set(LootRarity.Enabled, false);
                }
            }
        }

        /// <summary>
        /// Stronghold walls. The settings turned on here are reset by Dispose, except the walls,
        /// which finally turns off.
        /// </summary>
        [Fact]
        public void AStrongholdIsWalledWithItsGateInFrontPutBackWhereBrokenAndItsDefendersShrugOffAShare()
        {
            using (new Villages())
            {
                Set(VillageTiers.Enabled, true);
                Set(VillageLooks.Walls, true);
                try
                {
                    Host();
                    Vector3 hold = Sites("MP_VillageStronghold").OrderBy(p => Utils.LengthXZ(p.m_position)).First().m_position;
                    GoTo(hold);
                    // Walls reads the saved objects within 60 m afresh on each call, keeping those
                    // with a nonzero MP_VillageWall number, so each count follows the world as it
                    // is.
                    List<ZDO> Walls() => Near(hold, 60f).Where(z => z.GetInt("MP_VillageWall") != 0).ToList();
                    // 2 pi 38 m of wall in 2 m pieces, the first of them the gate.
                    Assert.True(Engine.RunUntil(() => Walls().Count == 120, 30), "no walls");
                    // Wall number 1 must be a wood_gate, compared by the stable name hash that the
                    // saved object keeps as its prefab.
                    Assert.Equal("wood_gate".GetStableHashCode(), Walls().Single(w => w.GetInt("MP_VillageWall") == 1).GetPrefab());
                    // Every piece stands within half a metre of the 38 m ring.
                    Assert.All(Walls(), w => Assert.InRange(Utils.DistanceXZ(w.GetPosition(), hold), 37.5f, 38.5f));

                    // A broken wall is put back at the next look, and only it.
                    ZDO broken = Walls().First(w => w.GetInt("MP_VillageWall") == 7);
                    // Piece 7's live instance is destroyed, and two frames let its loss settle
                    // before the shrink verb brings on the next look.
                    ZNetScene.instance.Destroy(ZNetScene.instance.FindInstance(broken).gameObject);
                    Engine.Run(2);
                    Run("villages shrink");
                    // Only one piece numbered 7 may come back. The total of 120 after it shows no
                    // other piece was doubled.
                    Assert.True(Engine.RunUntil(() => Walls().Count(w => w.GetInt("MP_VillageWall") == 7) == 1, 30), "the wall was not put back");
                    Assert.Equal(120, Walls().Count);

                    // A fighter of the side holding the stronghold takes its share less of a hit than the same fighter elsewhere.
                    // (The land's own foes are not in the stand-in's content, so a Greyling is put on the ground for the side.)
                    int side = VillageLife.ClanOf(VillageLife.Near(hold, 10f));
                    Character fighter = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greyling"), hold + new Vector3(2f, 0f, 0f), Quaternion.identity).GetComponent<Character>();
                    fighter.GetComponent<ZNetView>().GetZDO().Set("MP_FactionSide", side);
                    Factions.Rejoin(fighter);
                    // Both the health field and the current health are set to 1000, so each
                    // 100-point hit is measured from a known start.
                    fighter.m_health = 1000f;
                    fighter.SetHealth(1000f);
                    fighter.Damage(new HitData(100f));
                    // Defence gives the share of a hit the stronghold's side shrugs off. Worked:
                    // at 0.4, a 100 hit takes 60 and leaves 940.
                    float share = VillageTiers.Defence(VillageLife.Near(hold, 10f));
                    Assert.InRange(share, 0.35f, 0.5f);
                    Assert.Equal(1000f - 100f * (1f - share), fighter.GetHealth(), 3);
                    // At 200 m out the hit lands in full. The expected 900 - 100 × (1 - share) is
                    // the health after the first, reduced hit less a whole 100.
                    fighter.transform.position = hold + new Vector3(200f, 0f, 0f);
                    fighter.Damage(new HitData(100f));
                    Assert.Equal(900f - 100f * (1f - share), fighter.GetHealth(), 3);
                    ZNetScene.instance.Destroy(fighter.gameObject);

                    // Walls off: at the next look they come down.
                    Set(VillageLooks.Walls, false);
                    // With walls off, the next look takes every numbered piece down within 30
                    // seconds.
                    Assert.True(Engine.RunUntil(() => Walls().Count == 0, 30), "the walls stayed up");
                }
                finally { Set(VillageLooks.Walls, false); }
            }
        }

        /// <summary>
        /// Pieces of an ordered level that are still waiting to be built must all stand once the
        /// host shuts down.
        /// </summary>
        [Fact]
        public void PiecesStillWaitingWhenTheHostShutsDownAreBuiltInFull()
        {
            using (new Villages())
            {
                Host();
                Vector3 plain = Sites("MP_Village").OrderBy(p => Utils.LengthXZ(p.m_position)).First().m_position;
                GoTo(plain + new Vector3(3f, 0f, 0f));
                Run("villages grow");
                // The level is ordered on this frame and would be put up over the next ones.
                Assert.True(Engine.RunUntil(() => game.Logs.Any(l => l.Contains("Built level 1 onto the village at " + Mathf.RoundToInt(plain.x))), 20), "level 1 was not ordered");
                // No level 1 piece is saved yet: the order is logged, but the building runs over
                // later frames.
                Assert.Empty(Near(plain, 40f).Where(z => z.GetInt(AddKey) == 1));
                ZNet.instance.Shutdown();
                // After Shutdown, five live objects carry level 1. That matches the growth test's
                // level 1: four pieces and a villager.
                Assert.Equal(5, UnityEngine.Object.FindObjectsOfType<ZNetView>().Count(v => v.GetZDO() != null && v.GetZDO().GetInt(AddKey) == 1));
            }
        }

        /// <summary>
        /// Siege threat from a base's wealth. No Villages wrapper is used, so finally stops the
        /// game and resets the siege settings itself.
        /// </summary>
        [Fact]
        public void ABasesSiegeThreatFollowsItsWealthByTheWealthSettingsAndTheRaidLogNamesItsFactionOnce()
        {
            Set(Sieges.Enabled, true);
            try
            {
                QuickHost();
                Player me = Player.m_localPlayer;
                GameObject chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), me.transform.position + new Vector3(3f, 0f, 0f), Quaternion.identity);
                Engine.Run(2);
                // Two stacks of 999 coins in one chest make 1998 coins' worth in one container.
                chest.GetComponent<Container>().GetInventory().AddItem("Coins", 999, 1, 0, 0L, "", false, false);
                chest.GetComponent<Container>().GetInventory().AddItem("Coins", 999, 1, 0, 0L, "", false, false);
                List<string> Threat() => Diagnostics.Answer(new[] { "siege", "threat" });
                Assert.Equal("Sieges grow with your wealth is off.", Threat().Single());
                Set(Sieges.Wealth, true);
                // Raising the strength from 1 to 2.5 takes the same 1998 coins from 19 to 47. The
                // cap of 30 then holds the threat at 30.
                Assert.Equal("Siege threat here: 19 of 100, from 1998 coins' worth in 1 container(s).", Threat().Single());
                Set(Sieges.WealthStrength, 2.5f);
                Assert.Equal("Siege threat here: 47 of 100, from 1998 coins' worth in 1 container(s).", Threat().Single());
                Set(Sieges.WealthCap, 30);
                Assert.Equal("Siege threat here: 30 of 100, from 1998 coins' worth in 1 container(s).", Threat().Single());

                // Strength 0 still starts a raid. The log names the faction with its own article,
                // and no line may read "The the".
                Assert.Equal("the Ashen Host raid at strength 0.", Diagnostics.Answer(new[] { "siege", "raid", "0", "ashen" }).Single());
                Assert.Contains(game.Logs, l => l.Contains("The Ashen Host raid the base at "));
                Assert.DoesNotContain(game.Logs, l => l.Contains("The the "));
                // The raid is reset so it does not run on past this test.
                RandEventSystem.instance.ResetRandomEvent();
            }
            finally
            {
                GameStart.Stop();
                Set(Sieges.Enabled, false);
                Set(Sieges.Wealth, false);
                Set(Sieges.WealthStrength, 1f);
                Set(Sieges.WealthCap, 100);
            }
        }
    }
}
