/*
 * Runs three in-game test suites for raids, faction envy and treaties, registered with TestPilot
 * under "sieges", "diplomacy" and "diplocheck". Say issues a command through the console or
 * Diagnostics.Answer, then collects chat lines, HUD messages and direct answers into the check
 * under a label. Text reads that label back so checks can look for phrases before calling Expect.
 * The Heard list is shared: the Saw postfix fills it, and Say and Raid clear it. The diplomacy
 * suite writes a per-world file that diplocheck reads after a restart, so diplocheck only has
 * something to compare once diplomacy has run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content;

/// <summary>
/// The class-level HarmonyPatch lets Harmony discover the annotated postfix method below.
/// </summary>
[HarmonyPatch]
internal static class PilotSieges
{
    /// <summary>
    /// HUD message texts, passed through PilotKit.Plain, that were seen while a pilot instance
    /// exists; the list keeps growing until Say or Raid clears it.
    /// </summary>
    internal static readonly List<string> Heard = new();

    /// <summary>
    /// Faction indices passed to Diplomacy.Of, FactionBook.Name, FactionBook.Groups and the Fame
    /// and SiegeScale calls.
    /// </summary>
    const int Ulfhednar = 3, Saekonungar = 4;
    /// <summary>
    /// Action codes passed to Diplomacy.Act; Pact also indexes a row's Will.
    /// </summary>
    const int Tribute = 3, Trade = 0, Pact = 1;

    internal static void Register()
    {
        // Assigning by key replaces any suite already registered under the same name.
        TestPilot.Suites["sieges"] = Sieges;
        TestPilot.Suites["diplomacy"] = Diplo;
        TestPilot.Suites["diplocheck"] = DiploCheck;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(MessageHud), "ShowMessage")]
    static void Saw(MessageHud.MessageType type, string text)
    {
        // Records only while a pilot instance exists, and skips null or empty texts.
        if (TestPilot.Instance != null && !string.IsNullOrEmpty(text))
            Heard.Add(PilotKit.Plain(text));
    }

    static List<string> Buffer()
    {
        // Reads the console's private chat buffer by reflection and returns the live list, so
        // clearing it clears the console's chat; Say copes with a null result.
        return Traverse.Create(Console.instance).Field("m_chatBuffer").GetValue<List<string>>();
    }

    // capture everything printed for a command: the chat buffer, the hud messages and the
    // diagnostics' own answer; only the villages command runs through the console.
    internal static IEnumerator Say(TestPilot.Check c, string label, float wait, params string[] args)
    {
        // Both sources are emptied before the command so that only lines produced by this command
        // are captured.
        var buf = Buffer();
        buf?.Clear();
        Heard.Clear();
        var direct = new List<string>();
        // args must hold at least one element, because args[0] is read unconditionally.
        if (args[0] == "villages")
            Console.instance.TryRunCommand(string.Join(" ", args), false, true);
        else
            direct = Diagnostics.Answer(args) ?? new List<string>();
        // The wait gives delayed chat and HUD messages time to arrive before collection.
        yield return new WaitForSecondsRealtime(wait);
        var all = new List<string>(direct);
        if (buf != null) all.AddRange(buf);
        all.AddRange(Heard);
        // Direct answers come first, then chat, then HUD; Distinct keeps the first copy of a
        // repeated line, and the joined text is cut to 2500 characters.
        c.Put(label, TestPilot.Short(PilotKit.Plain(string.Join(" | ", all.Distinct().ToArray())), 2500));
    }

    static string Text(TestPilot.Check c, string label)
    {
        // A missing label gives an empty string, so phrase checks fail instead of throwing.
        return c.Data.TryGetValue(label, out var v) ? v : "";
    }

    static Vector3 Ground(Vector3 at)
    {
        // Starts from the generated terrain height, then uses the solid height when one is found.
        at.y = WorldGenerator.instance.GetHeight(at.x, at.z);
        if (ZoneSystem.instance.GetSolidHeight(at, out var solid))
            at.y = solid;
        return at;
    }

    static IEnumerator Go(Vector3 to)
    {
        var me = PilotKit.Me;
        me.TeleportTo(to, me.transform.rotation, true);
        // Polls every 0.5 s for at most 60 s until the teleport ends and the zone is loaded; on
        // timeout the run simply continues.
        for (float w = 0f; w < 60f && (me.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(me.transform.position)); w += 0.5f)
            yield return new WaitForSeconds(0.5f);
        // An extra fixed settle time after arrival.
        yield return new WaitForSeconds(3f);
    }

    static IEnumerator Sieges(TestPilot t)
    {
        // Runs in this order so the raid and envy checks follow the base built by the first check.
        yield return t.Run("sieges", "test base and threat", c => Base(c), 120);
        yield return t.Run("sieges", "raid 4 ulfhednar", c => Raid(t, c), 240);
        yield return t.Run("sieges", "envy at dawn and tribute", c => Envy(c), 240);
    }

    // A walled base near home with a workbench, forge, bed and filled chests; the threat figure
    // is asked for until it rates the base.
    static IEnumerator Base(TestPilot.Check c)
    {
        var me = PilotKit.Me;
        var home = me.transform.position;
        var id = me.GetPlayerID();
        var user = global::UserInfo.GetLocalUser().UserId;
        int made = 0;
        for (int i = 0; i < 24; i++)
        {
            // Twenty-four walls at 15° steps on a 7 m ring; for example, i = 6 gives 90°, which
            // places a wall at (0, 7) from home.
            float a = i * 15f * Mathf.Deg2Rad;
            Vector3 at = Ground(home + new Vector3(Mathf.Cos(a) * 7f, 0f, Mathf.Sin(a) * 7f));
            var wall = PilotKit.Spawn("woodwall", at);
            // Failed spawns are skipped and left out of the walls count.
            if (wall == null) continue;
            wall.transform.rotation = Quaternion.Euler(0f, -i * 15f, 0f);
            // Stamping the player as creator ties the walls to this player.
            wall.GetComponent<Piece>()?.SetCreator(id, user);
            made++;
        }
        foreach (var name in new[] { "piece_workbench", "forge", "piece_bed02" })
        {
            // The random ±4 m offsets keep these pieces inside the 7 m wall ring.
            var at = Ground(home + new Vector3(UnityEngine.Random.Range(-4f, 4f), 0f, UnityEngine.Random.Range(-4f, 4f)));
            var piece = PilotKit.Spawn(name, at);
            piece?.GetComponent<Piece>()?.SetCreator(id, user);
        }
        // Chests sit at x = -3, -1, 1 and 3, z = 3 from home.
        for (int i = 0; i < 4; i++)
        {
            var chest = PilotKit.Spawn("piece_chest_wood",
                Ground(home + new Vector3(-3f + i * 2f, 0f, 3f)));
            if (chest == null) continue;
            chest.GetComponent<Piece>()?.SetCreator(id, user);
            // Waits a few frames after spawning before the chest's Container inventory is filled.
            yield return PilotKit.Frames(3);
            var box = chest.GetComponent<Container>();
            // Each of the four chests gets 999 coins, 10 silver necklaces and 20 rubies, which
            // makes the base wealthy.
            box.GetInventory().AddItem("Coins", 999, 1, 0, 0L, "", false, false);
            box.GetInventory().AddItem("SilverNecklace", 10, 1, 0, 0L, "", false, false);
            box.GetInventory().AddItem("Ruby", 20, 1, 0, 0L, "", false, false);
        }
        c.Put("walls", made);
        yield return new WaitForSeconds(4f);
        // If the answer lacks "of 100", it retries up to eight more times at about 6 s each,
        // adding at most about 48 s.
        yield return Say(c, "threat_1", 3f, "siege", "threat");
        for (int i = 0; i < 8 && Text(c, "threat_1").IndexOf("of 100", StringComparison.Ordinal) < 0; i++)
        {
            yield return new WaitForSeconds(3f);
            yield return Say(c, "threat_1", 3f, "siege", "threat");
        }
        c.Expect(Text(c, "threat_1").Contains("of 100"), "siege threat never rated the base");
        // "is off" in the answer means the wealth-based siege feature is disabled.
        c.Expect(!Text(c, "threat_1").Contains("is off"), "Sieges grow with your wealth reads off");
    }

    // Orders a raid, records for 90 s what it told the player and who came, then stops it so
    // each trial is one raid.
    static IEnumerator Raid(TestPilot t, TestPilot.Check c)
    {
        var me = PilotKit.Me;
        // God mode, plus a heal every poll, keeps the player alive through the raid.
        me.SetGodMode(true);
        yield return Say(c, "raid_answer", 3f, "siege", "raid", "4", "ulfhednar");
        var active = RandEventSystem.instance?.GetActiveEvent();
        c.Put("event", active != null ? active.m_name : "none");
        // The measurement window covers exactly the 90 s watch loop.
        t.StartMeasure();
        // Keeps the messages Say collected; each poll then appends the new ones and clears Heard
        // so nothing is counted twice.
        var warnings = new List<string>(Heard);
        var seen = new HashSet<Character>();
        // Thirty polls at 3 s each.
        for (float w = 0f; w < 90f; w += 3f)
        {
            yield return new WaitForSeconds(3f);
            warnings.AddRange(Heard);
            Heard.Clear();
            foreach (var ch in Character.GetAllCharacters())
            {
                var view = ch != null ? ch.GetComponent<ZNetView>() : null;
                // seen is a set, so a raider found on many polls counts once.
                if (view != null && view.IsValid() && SiegeWatch.IsRaider(view.GetZDO()))
                    seen.Add(ch);
            }
            PilotKit.Heal(me);
        }
        foreach (var kv in t.StopMeasure())
            c.Put("raid_" + kv.Key, kv.Value);
        // Destroyed characters compare equal to null in Unity and are dropped here, so
        // raiders_seen can exceed the counts derived from alive.
        var alive = seen.Where(x => x != null).ToList();
        int starred = alive.Count(x => x.GetLevel() > 1);
        int factionRaiders = alive.Count(x => Factions.FactionOf(x) != 0);
        // Reads the MP_SiegeWarlord flag from each raider's ZDO.
        int warlords = alive.Count(x => x.GetComponent<ZNetView>().GetZDO().GetBool("MP_SiegeWarlord"));
        c.Put("warnings", TestPilot.Short(string.Join(" | ", warnings.Distinct().ToArray()), 1500));
        c.Put("raiders_seen", seen.Count);
        c.Put("starred", starred);
        c.Put("faction_raiders", factionRaiders);
        c.Put("warlords", warlords);
        // Groups raiders by prefab name and level, so three level-2 raiders of one prefab show as
        // "name*2x3".
        c.Put("kinds", string.Join(",", alive
            .GroupBy(x => Utils.GetPrefabName(x.gameObject) + "*" + x.GetLevel())
            .Select(g => g.Key + "x" + g.Count()).ToArray()));
        c.Expect(seen.Count > 0, "no raiders came in 90 s");
        // FactionBook.Name(3) is the same faction as the Ulfhednar constant.
        c.Expect(warnings.Any(s => s.Contains(FactionBook.Name(3)) || s.Contains("march")), "no warning naming the faction");
        c.Expect(starred > 0, "no starred raiders");
        c.Expect(factionRaiders > 0, "no faction raiders");
        c.Expect(warlords > 0, "no raid leader");
        // Stops the event, then removes the remaining raiders so the next trial starts without
        // them.
        PilotMore.Cmd("stopevent");
        yield return new WaitForSeconds(4f);
        foreach (var ch in alive)
            if (ch != null) PilotKit.Remove(ch.gameObject);
        yield return new WaitForSeconds(2f);
        var after = RandEventSystem.instance?.GetActiveEvent();
        c.Put("event_after_stop", after != null ? after.m_name : "none");
        // The check passes only if no event is active afterwards.
        c.Expect(after == null, "the raid did not end");
    }

    static IEnumerator Standings(TestPilot.Check c, string label)
    {
        // Requests fresh standings and waits 2.5 s so that Diplomacy.Of reflects the reply.
        Diplomacy.Ask();
        yield return new WaitForSeconds(2.5f);
        var parts = new List<string>();
        // Factions 1 to 5 are reported; factions with no row are left out.
        for (int f = 1; f < 6; f++)
        {
            var row = Diplomacy.Of(f);
            if (row != null)
                parts.Add(FactionBook.Name(f) + " " + row.Standing +
                    " gifts " + row.GiftsLeft + " trade " + row.TradeUntil + " pact " + row.PactUntil +
                    " war " + row.WarUntil + " envy " + row.Hoard + "/" + row.EnvyLine);
        }
        c.Put(label, string.Join("; ", parts.ToArray()));
    }

    static int StandingOf(int faction)
    {
        var row = Diplomacy.Of(faction);
        // int.MinValue marks a missing row, which makes any later comparison against it stand out.
        return row != null ? row.Standing : int.MinValue;
    }

    // Three envy dawns in a row, then a tribute paid in an Ulfhednar village must raise the standing.
    static IEnumerator Envy(TestPilot.Check c)
    {
        yield return Standings(c, "standings_before");
        int before = StandingOf(Ulfhednar);
        var after = new List<int>();
        // Three dawns in a row; the standing is recorded after each one to show the envy effect.
        for (int i = 0; i < 3; i++)
        {
            yield return Say(c, "dawn_" + i, 3f, "siege", "dawn");
            yield return Standings(c, "standings_dawn_" + i);
            after.Add(StandingOf(Ulfhednar));
        }
        c.Put("ulfhednar_standing", before + " -> " +
            string.Join(" -> ", after.Select(x => x.ToString(CultureInfo.InvariantCulture)).ToArray()));
        yield return Say(c, "threat_after", 3f, "siege", "threat");
        // tribute: give the player money, find a named Ulfhednar village and pay there
        PilotKit.Give("Coins", 999);
        yield return Say(c, "villages", 3f, "villages", "list");
        var name = FactionBook.Name(Ulfhednar);
        // Matches entries of the form "x, z: N m away, something, FactionName"; for example,
        // "-120, 45: 300 m away, …" yields groups -120 and 45.
        var hit = Regex.Matches(Text(c, "villages"),
            @"(-?\d+), (-?\d+): \d+ m away, [^,|]+, " + Regex.Escape(name))
            .Cast<Match>().FirstOrDefault();
        c.Put("ulfhednar_name", name);
        // Without a matching village the check is skipped and ends here.
        if (hit == null) { c.Skip("no " + name + " village in the villages list to pay tribute in"); yield break; }
        var home = PilotKit.Me.transform.position;
        var village = new Vector3(float.Parse(hit.Groups[1].Value, CultureInfo.InvariantCulture),
            0f, float.Parse(hit.Groups[2].Value, CultureInfo.InvariantCulture));
        // The village is placed 2 m above the terrain, and Go then waits for the zone to load.
        village.y = WorldGenerator.instance.GetHeight(village.x, village.z) + 2f;
        yield return Go(village);
        int beforeTribute = StandingOf(Ulfhednar);
        yield return Say(c, "tribute", 3f, "siege", "tribute");
        yield return Standings(c, "standings_after_tribute");
        int afterTribute = StandingOf(Ulfhednar);
        c.Put("tribute_standing", beforeTribute + " -> " + afterTribute);
        c.Expect(afterTribute > beforeTribute, "tribute did not raise the standing");
        // Returns to the starting position so later checks begin at home.
        yield return Go(home);
    }

    // The treaties: a tribute limit of two a day, a trade agreement that lowers prices, a pact
    // broken by striking down a faction fighter, and the agreements saved so a later run can
    // check them after a restart.
    static string Persist(TestPilot t)
    {
        // A per-world file in the output folder, written by Treaties and read by Check.
        return Path.Combine(t.OutDir, "diplo-" + t.WorldName + ".txt");
    }

    static IEnumerator Diplo(TestPilot t)
    {
        yield return t.Run("diplomacy", "tribute limit, trade, pact, betrayal", c => Treaties(t, c), 240);
    }

    static IEnumerator Treaties(TestPilot t, TestPilot.Check c)
    {
        var me = PilotKit.Me;
        int ulf = Ulfhednar, sea = Saekonungar;
        c.Put("diplomacy_on", Diplomacy.On);
        // a clean purse of tribute
        PilotKit.ClearBag();
        PilotKit.Give("Coins", 999);
        PilotKit.Give("Coins", 999);
        PilotKit.Give("Coins", 999);
        yield return Standings(c, "start");
        // -1 stands for a missing row.
        int giftsBefore = Diplomacy.Of(ulf)?.GiftsLeft ?? -1;
        int standingBefore = StandingOf(ulf);
        // Two tributes are expected to use up the daily limit, which the check then expects to be
        // 0.
        Diplomacy.Act(ulf, Tribute, 0);
        yield return new WaitForSeconds(1.5f);
        Diplomacy.Act(ulf, Tribute, 0);
        yield return new WaitForSeconds(1.5f);
        yield return Standings(c, "after_two_gifts");
        int giftsAfter = Diplomacy.Of(ulf)?.GiftsLeft ?? -1;
        c.Put("gifts_left", giftsBefore + " -> " + giftsAfter);
        c.Put("standing_after_gifts", standingBefore + " -> " + StandingOf(ulf));
        c.Expect(giftsAfter == 0, "two window tributes left " + giftsAfter + " for today");
        c.Put("siege_tributes_left", SiegeScale.TributesLeft(Fame.KeyOf(me), ulf));
        int standingBeforeThird = StandingOf(ulf);
        // A third tribute on the same day must leave the standing unchanged.
        Diplomacy.Act(ulf, Tribute, 0);
        yield return new WaitForSeconds(2f);
        yield return Standings(c, "after_third_gift");
        c.Expect(StandingOf(ulf) == standingBeforeThird, "a third tribute in a day still raised standing");
        // on the server, top both standings up before the agreements
        if (ZNet.instance.IsServer() && StandingOf(ulf) < 15)
        {
            Fame.AwardStanding(Fame.KeyOf(me), ulf, 15 - StandingOf(ulf));
            Fame.AwardStanding(Fame.KeyOf(me), sea, 15);
        }
        // trade: the agreement is signed and the trader's prices come down
        float buyBefore = 1f, sellBefore = 1f;
        // TradeTerms adjusts the scales passed in by reference starting from 1; a signed agreement
        // should take buy from 1 to about 0.85.
        Diplomacy.TradeTerms(ZNet.GetUID(), ulf, ref buyBefore, ref sellBefore);
        Diplomacy.Act(ulf, Trade, 0);
        yield return new WaitForSeconds(2f);
        yield return Standings(c, "after_trade");
        float buyAfter = 1f, sellAfter = 1f;
        Diplomacy.TradeTerms(ZNet.GetUID(), ulf, ref buyAfter, ref sellAfter);
        c.Put("trade_until", Diplomacy.Of(ulf)?.TradeUntil);
        c.Put("buy_scale", buyBefore + " -> " + buyAfter);
        c.Put("sell_scale", sellBefore + " -> " + sellAfter);
        int traded = Diplomacy.Of(ulf)?.TradeUntil ?? -1;
        // The agreement counts as signed when its end day is today or later.
        c.Expect(traded >= VillageLife.Today(), "the trade agreement was not signed");
        if (ZNet.instance.IsServer())
            c.Expect(Mathf.Abs(buyBefore - buyAfter - 0.15f) < 0.01f,
                "trade did not drop buy prices by 15%");
        // pact, then break it: a marked wolf is an enemy before the pact, stops being one while
        // it holds, and striking it down under the pact is the betrayal the faction answers
        var wolf = PilotLoot.Dummy("Wolf", 4f);
        yield return PilotKit.Frames(5);
        // The wolf is marked as an Ulfhednar fighter both by its group and by the MP_FactionSide
        // ZDO value.
        wolf.m_group = FactionBook.Groups[ulf];
        wolf.GetComponent<ZNetView>().GetZDO().Set("MP_FactionSide", ulf);
        yield return new WaitForSeconds(1f);
        bool enemyBefore = BaseAI.IsEnemy(wolf, me);
        Diplomacy.Act(ulf, Pact, 0);
        yield return new WaitForSeconds(4f);
        yield return Standings(c, "after_pact");
        bool enemyDuring = BaseAI.IsEnemy(wolf, me);
        c.Put("pact_until", Diplomacy.Of(ulf)?.PactUntil);
        c.Put("wolf_enemy", enemyBefore + " -> " + enemyDuring);
        int pactUntil = Diplomacy.Of(ulf)?.PactUntil ?? -1;
        c.Expect(pactUntil >= VillageLife.Today(), "the pact was not signed (will " +
            Diplomacy.Of(ulf)?.Will[Pact] + ")");
        c.Expect(!enemyDuring, "an Ulfhednar fighter still sees the player as an enemy under a pact");
        int beforeKill = StandingOf(ulf);
        // A 5000-damage player hit, intended to strike the wolf down while the pact holds.
        var hit = PilotKit.Hit(me, 5000f, 0f, HitData.HitType.PlayerHit);
        wolf.Damage(hit);
        yield return new WaitForSeconds(4f);
        yield return Standings(c, "after_kill");
        int afterKill = StandingOf(ulf);
        c.Put("kill_standing", beforeKill + " -> " + afterKill);
        c.Put("pact_after_kill", Diplomacy.Of(ulf)?.PactUntil);
        c.Put("war_after_kill", Diplomacy.Of(ulf)?.WarUntil);
        // The betrayal must cost at least 25 standing, and the war must run through today or
        // later.
        c.Expect(beforeKill - afterKill >= 25, "killing one under a pact dropped standing by " +
            (beforeKill - afterKill));
        c.Expect((Diplomacy.Of(ulf)?.WarUntil ?? -1) >= VillageLife.Today(),
            "the treaty did not break into war");
        // a trade agreement with the Saekonungar, then save what a restart must keep
        Diplomacy.Act(sea, Trade, 0);
        yield return new WaitForSeconds(2f);
        yield return Standings(c, "after_sea_trade");
        int seaTraded = Diplomacy.Of(sea)?.TradeUntil ?? -1;
        c.Put("sea_trade_until", seaTraded);
        // The file's first line holds the Saekonungar trade end day and its second line holds the
        // Ulfhednar war end day, with -1 when a row is missing.
        File.WriteAllText(Persist(t), seaTraded + "\n" + (Diplomacy.Of(ulf)?.WarUntil ?? -1));
    }

    // run after a restart: the saved agreements must still stand
    static IEnumerator DiploCheck(TestPilot t)
    {
        yield return t.Run("diplomacy", "treaties survive a restart", c => Check(t, c), 60);
    }

    static IEnumerator Check(TestPilot t, TestPilot.Check c)
    {
        // Standings are fetched first so that Diplomacy.Of holds current rows after the restart.
        yield return Standings(c, "after_restart");
        if (!File.Exists(Persist(t)))
        {
            c.Skip("no saved treaty state");
            yield break;
        }
        // Expects at least two lines, as written by Treaties.
        var before = File.ReadAllLines(Persist(t));
        int traded = Diplomacy.Of(Saekonungar)?.TradeUntil ?? -1;
        int war = Diplomacy.Of(Ulfhednar)?.WarUntil ?? -1;
        c.Put("sea_trade_until", before[0] + " -> " + traded);
        c.Put("ulf_war_until", before[1] + " -> " + war);
        // Compares invariant-culture numbers with the trimmed saved lines, so -1 matches -1 when
        // both rows are still missing.
        c.Expect(traded.ToString(CultureInfo.InvariantCulture) == before[0].Trim(),
            "the Saekonungar trade agreement did not survive the restart");
        c.Expect(war.ToString(CultureInfo.InvariantCulture) == before[1].Trim(),
            "the Ulfhednar war did not survive the restart");
    }
}
