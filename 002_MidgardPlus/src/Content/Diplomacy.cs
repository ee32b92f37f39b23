/*
 * Keeps treaty state for each person and faction on the server and mirrors it to each client as
 * rows. A client's Ask or Act goes through ToServer as a routed RPC. On the host it runs straight
 * into OnAct or Answer instead. The server changes the Deal, rewrites the world's text file, then
 * Answer sends that person's rows back, where OnRows fills Mine and takes the coins of an accepted
 * tribute. Deals load lazily whenever the world's file path changes, and Forget empties everything
 * at shutdown.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Treaties between a person and a faction, kept per world on the server: up to two tributes a day raise the
    /// standing; a trade agreement (for standing enough) takes 15% off the trader's buy prices; a pact makes the
    /// faction's fighters leave the person be; striking one of them down under the pact costs 25 standing and breaks
    /// into war. A client asks for its rows and acts through the server.
    /// </summary>
    [HarmonyPatch]
    internal static partial class Diplomacy
    {
        /// <summary>
        /// Act codes; Trade and Pact double as indexes into Need and Row.Will, and each code
        /// travels as the second int of an ActRpc package.
        /// </summary>
        private const int Trade = 0, Pact = 1, Betrayal = 2, Tribute = 3;
        /// <summary>
        /// Days come from VillageLife.Today; a treaty made on day 10 is set to 15 and holds through
        /// day 15, since every check is Until &gt;= today.
        /// </summary>
        private const int GiftsADay = 2, TributeCoins = 100, TributeStanding = 5, TreatyDays = 5, BetrayalCost = 25;
        /// <summary>
        /// Subtracted from the buy scale as an absolute amount, so a scale of 1.0 becomes 0.85.
        /// </summary>
        private const float TradeDiscount = 0.15f;

        /// <summary>The standing a trade agreement and a pact ask for.</summary>
        private static readonly int[] Need = { 10, 15 };

        /// <summary>
        /// The same strings must be registered in RegisterRpcs and used by ToServer and Answer.
        /// </summary>
        private const string AskRpc = "MidgardPlus_DiploAsk", ActRpc = "MidgardPlus_DiploAct", RowsRpc = "MidgardPlus_DiploRows";

        /// <summary>
        /// Will holds standing minus the need; at standing 12, Will[Trade] is 2 and Will[Pact] is
        /// -3.
        /// </summary>
        internal sealed class Row { public int Standing; public int GiftsLeft; public int TradeUntil; public int PactUntil; public int WarUntil; public int Hoard; public string EnvyLine; public int[] Will = new int[8]; }

        /// <summary>
        /// -1 means none, below any day count; Gifts only counts while GiftDay equals today.
        /// </summary>
        private sealed class Deal { public int GiftDay = -1, Gifts, TradeUntil = -1, PactUntil = -1, WarUntil = -1; }

        /// <summary>"Faction diplomacy".</summary>
        internal static Synced<bool> Enabled;

        public static bool On => Enabled is { Value: true };

        /// <summary>
        /// Keyed "personKey|faction", the same form as the first two fields of a saved line.
        /// </summary>
        private static readonly Dictionary<string, Deal> Deals = new Dictionary<string, Deal>();
        /// <summary>
        /// Keyed by faction id from 1 to FactionBook.Count, as OnRows fills it.
        /// </summary>
        private static readonly Dictionary<int, Row> Mine = new Dictionary<int, Row>();
        /// <summary>
        /// The file Deals came from; null makes the next EnsureLoaded read again.
        /// </summary>
        private static string _path;

        internal static void RegisterRpcs(ZRoutedRpc rpc)
        {
            // The Ask package carries nothing, and the answer reports no tribute paid.
            rpc.Register<ZPackage>(AskRpc, (sender, pkg) => Answer(sender, false));
            rpc.Register<ZPackage>(ActRpc, OnAct);
            rpc.Register<ZPackage>(RowsRpc, OnRows);
        }

        /// <summary>Asks the server for the local player's rows.</summary>
        public static void Ask() => ToServer(AskRpc, new ZPackage());

        /// <summary>The local player's row with a faction as last heard; null before any answer.</summary>
        public static Row Of(int faction) => Mine.TryGetValue(faction, out Row row) ? row : null;

        /// <summary>The local player offers a faction a trade agreement (0), a pact (1) or a tribute (3) of coins from the bag.</summary>
        public static void Act(int faction, int act, int arg)
        {
            // The bag is checked here only; the coins leave it later, in OnRows, once the server
            // reports the tribute taken.
            if (act == Tribute && (Player.m_localPlayer == null || Player.m_localPlayer.GetInventory().CountItems("$item_coins") < TributeCoins))
            {
                return;
            }
            // Written as faction, act, arg; OnAct reads the first two in that order.
            ZPackage pkg = new ZPackage();
            pkg.Write(faction);
            pkg.Write(act);
            pkg.Write(arg);
            ToServer(ActRpc, pkg);
        }

        /// <summary>Server: the trader's price scales for a person, with a trade agreement taking 15% off buying.</summary>
        public static void TradeTerms(long uid, int faction, ref float buy, ref float sell)
        {
            // For an unknown pair DealOf returns null, the lifted comparison is false and no
            // discount applies.
            if (On && DealOf(Fame.KeyOf(uid), faction, false)?.TradeUntil >= VillageLife.Today())
            {
                buy -= TradeDiscount;
            }
        }

        /// <summary>
        /// UntilOf gives -1 without a deal or row, which never reaches today.
        /// </summary>
        public static bool WarWith(Player person, int faction) => On && UntilOf(person, faction, d => d.WarUntil, r => r.WarUntil) >= VillageLife.Today();

        public static bool PeaceWith(Player person, int faction) => On && UntilOf(person, faction, d => d.PactUntil, r => r.PactUntil) >= VillageLife.Today();

        /// <summary>Whether a character came with a siege's raiders.</summary>
        public static bool IsRaider(Character who)
        {
            ZNetView view = who != null ? who.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() && SiegeWatch.IsRaider(view.GetZDO());
        }

        /// <summary>Tributes the person may still pay the faction today.</summary>
        internal static int GiftsLeft(string personKey, int faction)
        {
            Deal deal = DealOf(personKey, faction, false);
            // A GiftDay from an earlier day resets the count: GiftDay yesterday with Gifts 2 still
            // leaves 2 today; Max keeps the result from going negative.
            return deal == null || deal.GiftDay != VillageLife.Today() ? GiftsADay : Mathf.Max(0, GiftsADay - deal.Gifts);
        }

        // On the server the deal decides; a client knows its own player's rows.
        private static int UntilOf(Player person, int faction, System.Func<Deal, int> deal, System.Func<Row, int> row)
        {
            // The host's own player goes through this branch too.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                Deal d = DealOf(Fame.KeyOf(person), faction, false);
                return d != null ? deal(d) : -1;
            }
            // A client has rows for its own player only, so any other player counts as having no
            // treaty.
            return person == Player.m_localPlayer && Of(faction) is Row r ? row(r) : -1;
        }

        /// <summary>A player striking down a faction's fighter while under a pact with it betrays the pact.</summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPostfix]
        private static void Struck(Character __instance, HitData hit)
        {
            // Faction 0 means none here; as a postfix this sees the character after the hit, so a
            // killing hit passes IsDead.
            int faction = On && __instance != null && __instance.IsDead() ? Factions.FactionOf(__instance) : 0;
            // Only the striker's own client reports, so each betrayal is sent from one place.
            if (faction != 0 && hit?.GetAttacker() is Player striker && striker == Player.m_localPlayer && PeaceWith(striker, faction))
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(faction);
                pkg.Write(Betrayal);
                pkg.Write(0);
                ToServer(ActRpc, pkg);
            }
        }

        /// <summary>A closed world's treaties and standings are forgotten here; they stay in its files.</summary>
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        [HarmonyPrefix]
        private static void Forget()
        {
            // With _path null, the next world's first DealOf reloads from its own file.
            _path = null;
            Deals.Clear();
            Mine.Clear();
            Fame.Forget();
        }

        private static void ToServer(string rpc, ZPackage pkg)
        {
            if (ZNet.instance == null)
            {
                return;
            }
            if (ZNet.instance.IsServer())
            {
                if (rpc == ActRpc)
                {
                    // Rebuilt from the bytes so OnAct reads from the first value instead of where
                    // writing stopped.
                    OnAct(ZNet.GetUID(), new ZPackage(pkg.GetArray()));
                }
                else
                {
                    // Any other name is handled as an Ask.
                    Answer(ZNet.GetUID(), false);
                }
                return;
            }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server != null && ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, rpc, pkg);
            }
        }

        /// <summary>Server: an act of a person, then the answer with their rows.</summary>
        private static void OnAct(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            int faction = pkg.ReadInt(), act = pkg.ReadInt();
            string key = Fame.KeyOf(sender);
            // With diplomacy off or the faction inactive no branch runs, yet Save and Answer still
            // send fresh rows.
            Deal deal = On && FactionBook.Active(faction) ? DealOf(key, faction, true) : null;
            int today = VillageLife.Today();
            // Read before any tribute, so a tribute's own gain never counts toward a treaty in the
            // same act.
            int standing = Fame.StandingOf(key, faction);
            bool paid = false;
            if (deal != null && act == Tribute && GiftsLeft(key, faction) > 0)
            {
                // The first gift of a new day starts at 1; a second that day makes 2 and GiftsLeft
                // then gives 0.
                deal.Gifts = deal.GiftDay == today ? deal.Gifts + 1 : 1;
                deal.GiftDay = today;
                Fame.AwardStanding(key, faction, TributeStanding);
                paid = true;
            }
            else if (deal != null && (act == Trade || act == Pact) && standing >= Need[act] && deal.WarUntil < today)
            {
                if (act == Trade)
                {
                    // Offering again renews from today rather than adding days.
                    deal.TradeUntil = today + TreatyDays;
                }
                else
                {
                    deal.PactUntil = today + TreatyDays;
                }
            }
            else if (deal != null && act == Betrayal && deal.PactUntil >= today)
            {
                deal.PactUntil = -1;
                deal.TradeUntil = -1;
                deal.WarUntil = today + TreatyDays;
                Fame.AwardStanding(key, faction, -BetrayalCost);
                Plugin.Log.LogInfo(key + " broke the pact with " + FactionBook.Name(faction) + ": it is war.");
            }
            // Saved after every act, even one that changed nothing.
            Save();
            Answer(sender, paid);
        }

        private static void Answer(long sender, bool paid)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            string key = Fame.KeyOf(sender);
            ZPackage rows = new ZPackage();
            // Layout: the paid flag, five ints per faction, then fame and reputation; OnRows reads
            // in this order.
            rows.Write(paid);
            for (int f = 1; f <= FactionBook.Count; f++)
            {
                // A blank Deal answers -1 for each Until without adding an entry to Deals.
                Deal deal = DealOf(key, f, false) ?? new Deal();
                int standing = Fame.StandingOf(key, f);
                rows.Write(standing);
                rows.Write(GiftsLeft(key, f));
                rows.Write(deal.TradeUntil);
                rows.Write(deal.PactUntil);
                rows.Write(deal.WarUntil);
            }
            (int fame, int reputation) = Fame.Of(key);
            rows.Write(fame);
            rows.Write(reputation);
            // The host's own answer is handled locally rather than routed.
            if (sender == ZNet.GetUID())
            {
                OnRows(sender, new ZPackage(rows.GetArray()));
            }
            else if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RowsRpc, rows);
            }
        }

        /// <summary>The server's rows for the local player; a tribute it took is paid from the bag.</summary>
        private static void OnRows(long sender, ZPackage pkg)
        {
            // Rows are accepted only from the server.
            if (!ConfigSync.FromServer(sender))
            {
                return;
            }
            if (pkg.ReadBool())
            {
                // Coins leave the bag only after the server recorded the tribute.
                Player.m_localPlayer?.GetInventory().RemoveItem("$item_coins", TributeCoins);
            }
            for (int f = 1; f <= FactionBook.Count; f++)
            {
                Row row = new Row { Standing = pkg.ReadInt(), GiftsLeft = pkg.ReadInt(), TradeUntil = pkg.ReadInt(), PactUntil = pkg.ReadInt(), WarUntil = pkg.ReadInt(), EnvyLine = "" };
                row.Will[Trade] = row.Standing - Need[Trade];
                row.Will[Pact] = row.Standing - Need[Pact];
                Mine[f] = row;
            }
            FactionMarkers.FamePoints = pkg.ReadInt();
            FactionMarkers.HearthguardReputation = pkg.ReadInt();
            DiplomacyPanel.Arrived();
        }

        private static Deal DealOf(string key, int faction, bool make)
        {
            // An empty key or an invalid faction gives null even when make is set.
            if (string.IsNullOrEmpty(key) || !FactionBook.Valid(faction))
            {
                return null;
            }
            EnsureLoaded();
            string id = key + "|" + faction;
            // Without make a missing pair stays missing, so lookups do not add entries that Save
            // would then write.
            if (!Deals.TryGetValue(id, out Deal deal) && make)
            {
                Deals[id] = deal = new Deal();
            }
            return deal;
        }

        private static void EnsureLoaded()
        {
            World world = ZNet.World;
            // One file per world name, in the BepInEx config folder.
            string path = world != null ? System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "midgardplus-diplomacy-" + world.m_name + ".txt") : null;
            // Same world as last time: nothing is reread; a different one empties Deals and Mine
            // first.
            if (path == _path)
            {
                return;
            }
            _path = path;
            Deals.Clear();
            Mine.Clear();
            if (path == null || !System.IO.File.Exists(path))
            {
                return;
            }
            // key|faction|gift day|gifts|trade until|pact until|war until
            foreach (string line in System.IO.File.ReadAllLines(path))
            {
                string[] p = line.Split('|');
                // A line with the wrong field count or a field that is not a number is skipped;
                // person key and faction stay as text.
                if (p.Length == 7 && int.TryParse(p[2], out int giftDay) && int.TryParse(p[3], out int gifts) && int.TryParse(p[4], out int trade)
                    && int.TryParse(p[5], out int pact) && int.TryParse(p[6], out int war))
                {
                    Deals[p[0] + "|" + p[1]] = new Deal { GiftDay = giftDay, Gifts = gifts, TradeUntil = trade, PactUntil = pact, WarUntil = war };
                }
            }
        }

        private static void Save()
        {
            if (_path == null)
            {
                return;
            }
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, Deal> d in Deals)
            {
                // Fields in the order EnsureLoaded parses them.
                lines.Add(d.Key + "|" + d.Value.GiftDay + "|" + d.Value.Gifts + "|" + d.Value.TradeUntil + "|" + d.Value.PactUntil + "|" + d.Value.WarUntil);
            }
            // The whole file is replaced with all deals on each save.
            System.IO.File.WriteAllLines(_path, lines);
        }
    }
}
