/*
 * Moves barracks data between clients and the server over four routed RPCs, which RegisterRpcs
 * must register before any of them is sent. A client's Ask reaches OnAsk on the server, which
 * builds a Listing from live companions it can find plus the in-memory Fallen list and sends it
 * back; OnList decodes it for AdminPanel. Order packs a command that OnOrder checks against the
 * companion's MP_Owner before rerouting it to the companion's ZDO. ReportGone feeds OnGone, the
 * only writer of Fallen besides the forget order. Each Write sequence must match its reader field
 * for field, or every later value is misread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The barracks' roster and orders, kept by the server: who a player's companions are, where and
    /// how they are, and the fallen; an order from the barracks window goes to the server, which
    /// checks the companion is the asker's and hands it to the companion as MP_CompanionOrder.
    /// </summary>
    internal static partial class CompanionBarracks
    {
        /// <summary>
        /// Each RPC name must be registered identically on every peer; sender and handler are
        /// matched only by this string.
        /// </summary>
        internal const string AskRpc = "MidgardPlus_BarracksAsk";
        internal const string ListRpc = "MidgardPlus_BarracksList";
        internal const string OrderRpc = "MidgardPlus_BarracksOrder";
        internal const string GoneRpc = "MidgardPlus_BarracksGone";
        /// <summary>
        /// OnAsk counts a character as a companion only if its m_group equals this string exactly.
        /// </summary>
        private const string CompanionGroup = "MidgardPlusCompanion";

        // Companions reported fallen, by owner, until forgotten.
        private static readonly Dictionary<string, List<Row>> Fallen = new Dictionary<string, List<Row>>(StringComparer.Ordinal);

        /// <summary>Companions are on in this world.</summary>
        public static bool On => Plugin.CompanionsEnabled != null && Plugin.CompanionsEnabled.Value;

        internal partial class Row
        {
            public Vector3 At;
            /// <summary>
            /// Set only for fallen rows, to the EnvMan game day on which the death was recorded.
            /// </summary>
            public int Day;
            public string Follow = "";
            public int Gear;
            public float Health;
            /// <summary>
            /// True when the companion's home vector is not exactly Vector3.zero, so a home at the
            /// origin reads as none.
            /// </summary>
            public bool Home;
            /// <summary>
            /// ZDOID.None for fallen rows, since they no longer exist in the world and OnOrder
            /// rejects None ids.
            /// </summary>
            public ZDOID Id = ZDOID.None;
            public int Job;
            public int Level = 1;
            public float Max;
            public string Name = "";
            public int Role;
            /// <summary>
            /// Rows built from live companions keep the default 0; fallen rows get 1, and Owned
            /// counts only state 0.
            /// </summary>
            public int State;
            /// <summary>
            /// The ZDO id as a string, the key used to match fallen rows on removal and forgetting.
            /// </summary>
            public string Uid = "";
            public int Weapons;
        }

        internal partial class Listing
        {
            /// <summary>
            /// Houses times the per-house setting; with three houses and two per house it is 6.
            /// </summary>
            public int Cap;
            public int Houses;
            public bool Needed;
            public int Owned;
            /// <summary>
            /// The server always sends true; a Listing built locally keeps the default false.
            /// </summary>
            public bool Ready;
            public List<Row> Rows = new List<Row>();
        }

        /// <summary>
        /// Call once ZRoutedRpc.instance exists; it also registers the CompanionLevels kept RPC so
        /// both share this setup.
        /// </summary>
        internal static void RegisterRpcs()
        {
            ZRoutedRpc.instance.Register<ZPackage>(AskRpc, OnAsk);
            ZRoutedRpc.instance.Register<ZPackage>(ListRpc, OnList);
            ZRoutedRpc.instance.Register<ZPackage>(OrderRpc, OnOrder);
            ZRoutedRpc.instance.Register<ZPackage>(GoneRpc, OnGone);
            ZRoutedRpc.instance.Register<ZPackage>(CompanionLevels.KeptRpc, CompanionLevels.OnKept);
        }

        /// <summary>The local player's company, asked of the server; the answer goes to the barracks window.</summary>
        public static void Ask(ZDOID house)
        {
            ZNet net = ZNet.instance;
            if (net == null || ZRoutedRpc.instance == null) return;
            ZPackage package = new ZPackage();
            package.Write(house);
            // When this peer is the server it routes the ask to its own UID, so the same OnAsk
            // runs in both cases.
            ZRoutedRpc.instance.InvokeRoutedRPC(net.IsServer() ? ZNet.GetUID() : ZRoutedRpc.instance.GetServerPeerID(), AskRpc, package);
        }

        /// <summary>
        /// An order from the barracks window: 1 follow, 2 stay, 3 home, 4 rename, 5 role, 6 release,
        /// 7 dismiss, 8 forget.
        /// </summary>
        public static void Order(ZDOID house, Row row, int code, string arg)
        {
            // A null row sends nothing; fields are written in the exact order OnOrder reads them.
            ZNet net = ZNet.instance;
            if (net == null || ZRoutedRpc.instance == null || row == null) return;
            ZPackage package = new ZPackage();
            package.Write(house);
            package.Write(row.Id);
            package.Write(row.Uid ?? "");
            package.Write(code);
            package.Write(arg ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(net.IsServer() ? ZNet.GetUID() : ZRoutedRpc.instance.GetServerPeerID(), OrderRpc, package);
        }

        /// <summary>A companion that died (or was dismissed, which forgets him) where he was simulated; a client tells
        /// the server, which keeps the fallen.</summary>
        public static void ReportGone(ZDO zdo, Character character, bool died)
        {
            // A ZDO with no MP_Owner belongs to nobody, so nothing is reported.
            if (zdo == null || ZNet.instance == null || ZRoutedRpc.instance == null) return;
            string owner = zdo.GetString("MP_Owner", "");
            if (owner.Length == 0) return;
            ZPackage package = new ZPackage();
            package.Write(owner);
            package.Write(zdo.m_uid.ToString());
            package.Write(died);
            package.Write(zdo.GetString(CompanionBehaviour.NameKey, character != null ? character.m_name : ""));
            package.Write(zdo.GetInt("MP_CompanionRole", 0));
            package.Write(zdo.GetPosition());
            // The server calls the handler directly instead of routing to itself, so OnGone must
            // rewind the package first.
            if (ZNet.instance.IsServer()) OnGone(ZNet.GetUID(), package);
            else ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), GoneRpc, package);
        }

        /// <summary>
        /// Runs only on the server; name, role and position are read only for deaths, after the
        /// died flag is checked.
        /// </summary>
        private static void OnGone(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            package.SetPos(0);
            string owner = package.ReadString(), uid = package.ReadString();
            bool died = package.ReadBool();
            if (!Fallen.TryGetValue(owner, out List<Row> gone)) Fallen[owner] = gone = new List<Row>();
            // Any earlier entry for this uid is dropped, so a repeated report never duplicates a
            // row and a dismissal only removes one.
            gone.RemoveAll(r => r.Uid == uid);
            if (!died) return;
            gone.Add(new Row
            {
                Uid = uid,
                Name = Shown(package.ReadString()),
                Role = package.ReadInt(),
                State = 1,
                Day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0,
                At = package.ReadVector3(),
            });
        }

        // A name stored as a game token ("$...") reads as its words.
        private static string Shown(string name) => Localization.instance != null ? Localization.instance.Localize(name ?? "") : name ?? "";

        /// <summary>
        /// Owners are matched by player name: the host's own UID maps to the local player, others
        /// to their peer; unknown senders yield null.
        /// </summary>
        private static string NameOf(long sender)
        {
            if (sender == ZNet.GetUID()) return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : null;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            return peer != null ? peer.m_playerName : null;
        }

        // The asker's companions in the world, then the fallen, as one listing.
        private static void OnAsk(long sender, ZPackage package)
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer()) return;
            string owner = NameOf(sender);
            // An asker whose name cannot be found gets no answer at all.
            if (string.IsNullOrEmpty(owner)) return;
            Listing listing = new Listing { Ready = true };
            foreach (Character body in Character.GetAllCharacters())
            {
                // Only characters in the companion group with a valid network view are considered;
                // all others get a null ZDO and are skipped.
                ZNetView view = body != null && body.m_group == CompanionGroup ? body.GetComponent<ZNetView>() : null;
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                // Companions of other owners and those marked dismissed are left out of the
                // listing.
                if (zdo == null || zdo.GetString("MP_Owner", "") != owner || zdo.GetBool("MP_Dismissed", false)) continue;
                listing.Rows.Add(new Row
                {
                    Uid = zdo.m_uid.ToString(),
                    Id = zdo.m_uid,
                    Name = Shown(zdo.GetString(CompanionBehaviour.NameKey, body.m_name)),
                    Role = zdo.GetInt("MP_CompanionRole", 0),
                    Level = Mathf.Max(1, zdo.GetInt("MP_CompanionLevel", 1)),
                    Health = body.IsDead() ? 0f : body.GetHealth(),
                    Max = body.GetMaxHealth(),
                    Follow = zdo.GetString(ZDOVars.s_follow, ""),
                    Home = zdo.GetVec3(CompanionBehaviour.HomeKey, Vector3.zero) != Vector3.zero,
                    At = body.transform.position,
                });
            }
            // Fallen rows go after the living ones, each with State 1.
            if (Fallen.TryGetValue(owner, out List<Row> gone)) listing.Rows.AddRange(gone);
            // Owned counts only living rows; two alive and one fallen gives 2.
            listing.Owned = listing.Rows.Count(r => r.State == 0);
            listing.Needed = NeedsHouse;
            listing.Houses = HousesOf(Parties.WhoSent(sender));
            // With no per-house setting available, each house allows one companion.
            listing.Cap = listing.Houses * (PerHouse != null ? PerHouse.Value : 1);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ListRpc, Write(listing));
        }

        private static void OnList(long sender, ZPackage package)
        {
            // Listings that fail the ConfigSync.FromServer check on the sender are dropped.
            if (!ConfigSync.FromServer(sender)) return;
            Listing listing = new Listing
            {
                Ready = package.ReadBool(), Needed = package.ReadBool(), Houses = package.ReadInt(), Owned = package.ReadInt(), Cap = package.ReadInt(),
            };
            int n = package.ReadInt();
            for (int i = 0; i < n; i++)
            {
                listing.Rows.Add(new Row
                {
                    Uid = package.ReadString(), Id = package.ReadZDOID(), Name = Shown(package.ReadString()), Follow = package.ReadString(),
                    State = package.ReadInt(), Role = package.ReadInt(), Job = package.ReadInt(), Level = package.ReadInt(), Day = package.ReadInt(),
                    Weapons = package.ReadInt(), Gear = package.ReadInt(), Health = package.ReadSingle(), Max = package.ReadSingle(),
                    Home = package.ReadBool(), At = package.ReadVector3(),
                });
            }
            AdminPanel.BarracksArrived(listing);
        }

        private static ZPackage Write(Listing listing)
        {
            // Layout: five header values, the row count, then fifteen fields per row in a fixed
            // order that OnList reads back.
            ZPackage package = new ZPackage();
            package.Write(listing.Ready);
            package.Write(listing.Needed);
            package.Write(listing.Houses);
            package.Write(listing.Owned);
            package.Write(listing.Cap);
            package.Write(listing.Rows.Count);
            foreach (Row row in listing.Rows)
            {
                package.Write(row.Uid);
                package.Write(row.Id);
                package.Write(row.Name ?? "");
                package.Write(row.Follow ?? "");
                package.Write(row.State);
                package.Write(row.Role);
                package.Write(row.Job);
                package.Write(row.Level);
                package.Write(row.Day);
                package.Write(row.Weapons);
                package.Write(row.Gear);
                package.Write(row.Health);
                package.Write(row.Max);
                package.Write(row.Home);
                package.Write(row.At);
            }
            return package;
        }

        // The server checks the companion is the asker's, then hands the order to him.
        private static void OnOrder(long sender, ZPackage package)
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer()) return;
            // Reads follow the order Order wrote: house, companion id, uid, code, argument.
            ZDOID house = package.ReadZDOID();
            ZDOID id = package.ReadZDOID();
            string uid = package.ReadString();
            int code = package.ReadInt();
            string arg = package.ReadString();
            string owner = NameOf(sender);
            if (string.IsNullOrEmpty(owner)) return;
            // Forgetting touches only the server's fallen list, needs no live companion, and
            // removes nothing for unknown uids.
            if (code == 8)
            {
                if (Fallen.TryGetValue(owner, out List<Row> gone)) gone.RemoveAll(r => r.Uid == uid);
                return;
            }
            ZDO zdo = ZDOMan.instance != null && !id.IsNone() ? ZDOMan.instance.GetZDO(id) : null;
            // Orders for a missing companion or one whose MP_Owner differs from the asker are
            // refused and logged.
            if (zdo == null || zdo.GetString("MP_Owner", "") != owner)
            {
                Plugin.Log.LogWarning(owner + " gave a barracks order to a companion that is not theirs.");
                return;
            }
            // Every order carries this position, which defaults to where the companion's ZDO is.
            Vector3 at = zdo.GetPosition();
            ZDO houseZdo = ZDOMan.instance != null && !house.IsNone() ? ZDOMan.instance.GetZDO(house) : null;
            int kind;
            switch (code)
            {
                // The follow target is replaced with the asker's own name, whatever argument the
                // client sent.
                case 1: kind = (int)Ui.Barracks.Kind.Follow; arg = owner; break;
                case 2: kind = (int)Ui.Barracks.Kind.BarracksSpot; break;
                // Recall targets the house's position when that house's ZDO is found, otherwise
                // the companion's own position.
                case 3: kind = (int)Ui.Barracks.Kind.Recall; if (houseZdo != null) at = houseZdo.GetPosition(); break;
                case 4: kind = (int)Ui.Barracks.Kind.Rename; break;
                case 5: kind = (int)Ui.Barracks.Kind.Role; break;
                case 6: kind = (int)Ui.Barracks.Kind.HereWork; break;
                case 7: kind = (int)Ui.Barracks.Kind.Dismiss; break;
                // Codes outside 1 to 7 are ignored without sending anything.
                default: return;
            }
            // Routed to every peer but addressed to the companion's ZDO id, so the peer holding
            // that object's view handles MP_CompanionOrder.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, id, "MP_CompanionOrder", kind, arg, at);
        }
    }
}
