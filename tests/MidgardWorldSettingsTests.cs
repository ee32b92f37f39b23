// Tests of 002 MidgardPlus: the world, server, map, rest and ward settings, tried from the plugins' start with
// the game's own values first, then with a dedicated server's values where the setting is a server's.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MidgardPlus;
using MidgardPlus.Content;
using UnityEngine;
using Xunit;

namespace Tests
{
    public partial class MidgardMiscTests
    {
        /// <summary>A dedicated server of this test's own with these MidgardPlus settings, joined as a client once they have come.</summary>
        private Process JoinOwnServer(string settings, string player, Func<bool> arrived, out int port)
        {
            port = Game.FreePort();
            Process server = OwnServer(port, settings, new ConcurrentQueue<string>());
            GameStart.Start(GameStart.Role.Client, port, player);
            Assert.True(Engine.RunUntil(() => ZNet.instance.GetServerPeer() != null && Player.m_localPlayer != null && arrived(), 20), "the server's settings did not come");
            return server;
        }

        /// <summary>A built piece of the kind at a place, by a builder.</summary>
        private static T Built<T>(string name, Vector3 at, long builder) where T : Component
        {
            Piece piece = Unbuilt(name, at);
            T part = piece.gameObject.AddComponent<T>();
            piece.gameObject.SetActive(true);
            piece.SetCreator(builder);
            return part;
        }

        /// <summary>The world's clock at this fraction of a day; the day's fraction the game then shows.</summary>
        private static float DayAt(double raw)
        {
            long length = EnvMan.instance.m_dayLengthSec;
            ZNet.instance.SetNetTime(100 * length + raw * length);
            return EnvMan.instance.GetDayFraction();
        }

        /// <summary>How far into its day the clock is, after skipping to the morning from late evening.</summary>
        private static double MorningAfterSleep()
        {
            DayAt(0.95);
            EnvMan.instance.SkipToMorning();
            long length = EnvMan.instance.m_dayLengthSec;
            return ZNet.instance.GetTimeSeconds() / length - 101;
        }

        /// <summary>A dungeon generated at a place with the game's room numbers for its kind; its rooms.</summary>
        private static DungeonGenerator Dungeon(Room.Theme kind, int tries, int enough)
        {
            DungeonGenerator dungeon = Spawn<DungeonGenerator>("DG_" + kind, new Vector3(640, 0, 640));
            dungeon.m_themes = kind;
            dungeon.m_maxRooms = tries;
            dungeon.m_minRooms = enough;
            dungeon.Generate(ZoneSystem.SpawnMode.Full);
            return dungeon;
        }

        [Fact]
        public void DungeonRoomsAndNightLengthFollowTheServersWorldSettings()
        {
            Host();
            int gameRooms;
            try
            {
                // The game's own: a burial chamber tries 40 rooms and stops at 20; night is 30 percent, 15 at each end.
                DungeonGenerator crypt = Dungeon(Room.Theme.ForestCrypt, 40, 20);
                gameRooms = crypt.GetRoomCount();
                Assert.Equal((40, 20), (crypt.m_maxRooms, crypt.m_minRooms));
                Assert.InRange(gameRooms, 2, 20);
                Assert.True(DayAt(0.2) > 0.25f);
                Assert.InRange(MorningAfterSleep(), 0.149, 0.152);
            }
            finally { Leave(); }

            Process server = JoinOwnServer("[6 - World]\nBurial chamber rooms = 80\nFrost cave rooms = 10\nDungeons grow with each boss = 25\nNight length percent = 45\n",
                "Delver", () => DungeonRooms.BurialChambers.Value == 80, out _);
            try
            {
                // 80 tries 80 rooms and keeps going to 60; a number under the game's own keeps the game's.
                DungeonGenerator crypt = Dungeon(Room.Theme.ForestCrypt, 40, 20);
                Assert.Equal((80, 60), (crypt.m_maxRooms, crypt.m_minRooms));
                Assert.InRange(crypt.GetRoomCount(), gameRooms + 1, 60);
                DungeonGenerator cave = Dungeon(Room.Theme.Cave, 30, 20);
                Assert.Equal((30, 20), (cave.m_maxRooms, cave.m_minRooms));
                // Two bosses down: 25 percent each, added, so half again.
                ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
                ZoneSystem.instance.SetGlobalKey("defeated_gdking");
                DungeonGenerator later = Dungeon(Room.Theme.ForestCrypt, 40, 20);
                Assert.Equal((120, 90), (later.m_maxRooms, later.m_minRooms));
                Assert.True(later.GetRoomCount() >= crypt.GetRoomCount());
                Assert.Equal((45, 30), (Dungeon(Room.Theme.Cave, 30, 20).m_maxRooms, Dungeon(Room.Theme.Cave, 30, 20).m_minRooms));
                // A goblin camp is none of the five kinds: it keeps the game's numbers.
                Assert.Equal((12, 5), (Dungeon(Room.Theme.None, 12, 5).m_maxRooms, Dungeon(Room.Theme.None, 12, 5).m_minRooms));

                // Night is 45 percent: 0.2 of the day is still night, and sleep wakes at dawn, 0.225 into the day.
                Assert.True(DayAt(0.2) < 0.25f);
                Assert.InRange(MorningAfterSleep(), 0.224, 0.227);
                Assert.Equal(0.25f, EnvMan.instance.GetDayFraction(), 2);
            }
            finally { Leave(); StopServer(server); }
        }

        [Fact]
        public void BedsWardedBoatsAndCartsAndMonsterHitsFollowTheServersRestAndWardSettings()
        {
            // With each piece: a bed in front of the player, another player's active ward over everything near.
            Bed BedAhead(long owner)
            {
                Bed bed = Built<Bed>("bed", new Vector3(0, 0, 2), 0L);
                if (owner != 0L) { bed.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_owner, owner); }
                Engine.Run(1);
                return bed;
            }
            void Roof()
            {
                GameObject roof = new GameObject("roof") { layer = LayerMask.NameToLayer("piece") };
                Made.Add(roof);
                roof.transform.position = new Vector3(0, 3, 2);
                roof.AddComponent<BoxCollider>().size = new Vector3(4, 0.2f, 4);
            }
            void AltUse() { Input.Press(KeyCode.LeftShift); Input.Tap(KeyCode.E); Engine.Run(2); Input.Release(KeyCode.LeftShift); Engine.Run(1); }
            void Afternoon() => DayAt(0.6);
            const long Stranger = 4242L;
            Character Monster()
            {
                Character greydwarf = Spawn<Character>("Greydwarf", new Vector3(30, 0, 30));
                greydwarf.m_faction = Character.Faction.ForestMonsters;
                return greydwarf;
            }
            float Hit(WearNTear wall, Character by)
            {
                float before = wall.GetHealth();
                HitData hit = new HitData(40f);
                if (by != null) hit.SetAttacker(by);
                wall.Damage(hit);
                return before - wall.GetHealth();
            }

            Host();
            try
            {
                // The game's own: the alternate use claims a bed and sets the spawn; anyone takes any cart; a monster's
                // hit on a warded wall lands whole.
                Player me = Player.m_localPlayer;
                Afternoon();
                Roof();
                Bed bed = BedAhead(0L);
                AltUse();
                Assert.Equal(me.GetPlayerID(), bed.GetOwner());
                Assert.True(global::Game.instance.GetPlayerProfile().HaveCustomSpawnPoint());
                // Sleep waits for the night the day shows: the clock's 0.2 shows morning, 0.1 night (and then wants a fire).
                DayAt(0.2);
                AltUse();
                Assert.Equal("$msg_cantsleep", LastMessage());
                DayAt(0.1);
                AltUse();
                Assert.Equal("$msg_bednofire", LastMessage());
                Ward(new Vector3(20, 0, 20), Stranger);
                Vagon cart = Built<Vagon>("Cart", new Vector3(22, 0, 20), Stranger);
                me.Interact(cart.gameObject, false, false);
                Assert.True(cart.IsAttached(me));
                Assert.Equal(40f, Hit(Built<WearNTear>("wood_wall", new Vector3(18, 0, 20), Stranger), Monster()), 3);
            }
            finally { Leave(); }

            Process server = JoinOwnServer("[2 - Player]\nSleep without setting spawn = true\nSleep only in unclaimed beds = true\n\n[6 - World]\nWards guard boats and carts = true\nMonster damage in wards = 0.5\nNight length percent = 60\n",
                "Sleeper", () => BedRest.SleepWithoutSpawn.Value && WardGuard.Rides.Value, out _);
            try
            {
                Player me = Player.m_localPlayer;
                me.transform.position = Vector3.zero;
                Afternoon();

                // Another player's bed: not with Sleep only in unclaimed beds.
                Bed claimed = BedAhead(Stranger);
                AltUse();
                Assert.False(me.InBed());
                Made.Remove(claimed.gameObject);
                UnityEngine.Object.DestroyImmediate(claimed.gameObject);

                // A free bed under a roof: the game's rules still hold (no fire, no sleep), then it sleeps in it unclaimed.
                Bed bed = BedAhead(0L);
                Roof();
                AltUse();
                Assert.Equal("$msg_bednofire", LastMessage());
                Assert.False(me.InBed());
                GameObject fire = new GameObject("fire");
                Made.Add(fire);
                fire.transform.position = new Vector3(2, 0, 2);
                fire.AddComponent<SphereCollider>().radius = 4f;
                fire.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat;
                AltUse();
                Assert.True(me.InBed());
                Assert.Equal(0L, bed.GetOwner());
                Assert.False(global::Game.instance.GetPlayerProfile().HaveCustomSpawnPoint());
                // With night 60 percent, the clock's 0.72 is night already and 0.35 morning.
                void GetUp() { me.AttachStop(); me.transform.position = Vector3.zero; }
                GetUp();
                DayAt(0.72);
                AltUse();
                Assert.True(me.InBed());
                GetUp();
                DayAt(0.35);
                int shown = MessageHud.instance.m_shown.Count;
                AltUse();
                Assert.False(me.InBed());
                Assert.Contains(MessageHud.instance.m_shown.Skip(shown), m => m.text == "$msg_cantsleep");

                // Inside the stranger's ward: their cart and boat stay put, the player's own cart goes; outside, any boat.
                Ward(new Vector3(20, 0, 20), Stranger);
                Vagon cart = Built<Vagon>("Cart", new Vector3(22, 0, 20), Stranger);
                me.Interact(cart.gameObject, false, false);
                Assert.False(cart.IsAttached(me));
                Vagon mine = Built<Vagon>("Cart", new Vector3(24, 0, 20), me.GetPlayerID());
                me.Interact(mine.gameObject, false, false);
                Assert.True(mine.IsAttached(me));
                ShipControlls Helm(Vector3 at)
                {
                    Ship karve = Built<Ship>("Karve", at, Stranger);
                    GameObject helm = new GameObject("helm");
                    helm.transform.SetParent(karve.transform, false);
                    return helm.AddComponent<ShipControlls>();
                }
                ShipControlls warded = Helm(new Vector3(16, 0, 20));
                me.Interact(warded.gameObject, false, false);
                Assert.Null(me.m_controlledShip);
                ShipControlls open = Helm(new Vector3(200, 0, 200));
                me.Interact(open.gameObject, false, false);
                Assert.Equal(open.m_ship, me.m_controlledShip);

                // A monster's hit on a warded wall is halved; a player's, fire's and one outside any ward land whole.
                WearNTear wall = Built<WearNTear>("wood_wall", new Vector3(18, 0, 20), Stranger);
                Assert.Equal(20f, Hit(wall, Monster()), 3);
                Assert.Equal(40f, Hit(wall, me), 3);
                Assert.Equal(40f, Hit(wall, null), 3);
                Assert.Equal(40f, Hit(Built<WearNTear>("wood_wall", new Vector3(300, 0, 300), Stranger), Monster()), 3);
            }
            finally { Leave(); StopServer(server); }
        }

        [Fact]
        public void TraderPinsAndMapPingsFollowTheServersMapSettings()
        {
            Vector3 haldor = new Vector3(300, 0, 300);
            bool Pinned() => Minimap.instance.GetAllPins().Any(p => p.m_pos == haldor);
            bool PingShown(string from) => Minimap.instance.GetAllPins().Any(p => p.m_type == Minimap.PinType.Ping && p.m_name == from);

            Host();
            try
            {
                // The game's own: the trader's icon shows at once, and a ping shows. Hidden shows it never; Off sends no ping.
                ZoneSystem.instance.m_locationIcons[haldor] = "Vendor_BlackForest";
                Engine.Run(2);
                Assert.True(Pinned());
                Chat.instance.SendPing(new Vector3(10, 0, 10));
                Engine.Run(2);
                Assert.True(PingShown("Tester"));
                Set(MultiplayerTweaks.PlacePins, "Hidden");
                Set(MultiplayerTweaks.Pings, "Off");
                Engine.Run(400);
                Player.m_localPlayer.transform.position = haldor;
                Chat.instance.SendPing(new Vector3(10, 0, 10));
                Engine.Run(2);
                Assert.False(Pinned());
                Assert.False(PingShown("Tester"));
            }
            finally { Set(MultiplayerTweaks.PlacePins, "As in the game"); Set(MultiplayerTweaks.Pings, "As in the game"); Leave(); }

            Process server = JoinOwnServer("[6 - World]\nTrader and start stone pins = Once you have been there\nMap pings = Group only\nParties = true\n",
                "Pinger", () => MultiplayerTweaks.Pings.Value == "Group only", out int port);
            string root = ChildHost.NewRoot("midgard-pings", new[] { "GroupsDriver" });
            try
            {
                // The trader's icon waits until this character has walked within 50 metres of it, then stays.
                Player me = Player.m_localPlayer;
                ZoneSystem.instance.m_locationIcons[haldor] = "Vendor_BlackForest";
                Engine.Run(2);
                Assert.False(Pinned());
                me.transform.position = haldor + new Vector3(45, 0, 0);
                Engine.Run(2);
                me.transform.position = Vector3.zero;
                Engine.Run(2);
                Assert.True(Pinned());

                // A ping reaches the pinger and their party, not a stranger.
                using ChildHost friend = ChildHost.Start("client", root, port, "Friend");
                Assert.True(friend.WaitFor("READY id=", 30), string.Join("\n", friend.Lines));
                Engine.RunUntil(() => ZDOMan.instance.AllZDOs().Any(z => z.GetLong(ZDOVars.s_playerID, 0L) != 0L && z.GetLong(ZDOVars.s_playerID, 0L) != me.GetPlayerID()), 10);
                Chat.instance.SendPing(new Vector3(10, 0, 10));
                Engine.Run(2);
                Assert.True(PingShown("Pinger"));
                Assert.False(Engine.RunUntil(() => friend.Lines.Contains("PING from Pinger"), 3), "a stranger got the ping");
                Chat.instance.Type("/party invite Friend");
                Chat.instance.InputText();
                Assert.True(Engine.RunUntil(() => friend.Lines.Contains("MESSAGE You joined the party of Pinger."), 20), string.Join("\n", friend.Lines));
                Engine.Run(20);
                Chat.instance.SendPing(new Vector3(20, 0, 10));
                Assert.True(Engine.RunUntil(() => friend.Lines.Contains("PING from Pinger"), 20), string.Join("\n", friend.Lines));
            }
            finally { Leave(); StopServer(server); ChildHost.Delete(root); }
        }

        [Fact]
        public void ServerMapShareHandsExploredLandOnUnlessAPlayerKeepsTheirMap()
        {
            // The game's own: maps are only shared at cartography tables, so no shared map is kept.
            string hosted = Path.Combine(Application.persistentDataPath, "worlds_local", "StandInWorld.mapshare");
            if (File.Exists(hosted)) File.Delete(hosted);
            Host();
            try { Engine.Run(400); Assert.False(File.Exists(hosted)); }
            finally { Leave(); }

            int port = Game.FreePort();
            Process server = OwnServer(port, "[6 - World]\nServer map share = Everyone\n", new ConcurrentQueue<string>());
            string kept = Path.Combine(game.Root, "server-" + port, "save", "worlds_local", "StandInWorld.mapshare");
            string root = ChildHost.NewRoot("midgard-map", new[] { "GroupsDriver" });
            MapShare.KeepMine.Value = true;
            try
            {
                // Bob explores round the start; Alice, far away, keeps her map to herself: nothing of hers goes, nothing comes.
                using ChildHost bob = ChildHost.Start("client", root, port, "Bob");
                Assert.True(bob.WaitFor("READY id=", 30), string.Join("\n", bob.Lines));
                string bobId = bob.Lines.First(l => l.StartsWith("READY id=")).Substring("READY id=".Length);
                bool Holds(string player) => File.Exists(kept) && File.ReadAllLines(kept).Any(l => l.StartsWith(player + "|"));
                GameStart.Start(GameStart.Role.Client, port, "Alice");
                Player.m_localPlayer.transform.position = new Vector3(4000, 0, 4000);
                Assert.True(Engine.RunUntil(() => ZNet.instance.GetServerPeer() != null && MapShare.Mode.Value == "Everyone" && Holds(bobId), 30), "Bob's land never reached the server:\n" + string.Join("\n", bob.Lines));
                string aliceId = Player.m_localPlayer.GetPlayerID().ToString();
                Engine.RunUntil(() => false, 8);
                Assert.False(Minimap.instance.IsExplored(Vector3.zero));
                Assert.False(Holds(aliceId));

                // Turned off: Bob's land shows on her map as shared, and hers is kept on the server.
                MapShare.KeepMine.Value = false;
                Assert.True(Engine.RunUntil(() => Minimap.instance.IsExplored(Vector3.zero) && Holds(aliceId), 30), "the land was not shared");
                Assert.True(Minimap.instance.IsExplored(new Vector3(4000, 0, 4000)));
            }
            finally { MapShare.KeepMine.Value = false; Leave(); StopServer(server); ChildHost.Delete(root); }
        }

        /// <summary>Players knocking at a server, as the game's client does its handshake; whether each was let in.</summary>
        private static List<bool> Knock(int port, int players, List<ZRpc> connections)
        {
            List<bool> admitted = new List<bool>();
            for (int i = 0; i < players; i++)
            {
                ZRpc rpc = new ZRpc(ZSocket.Connect("127.0.0.1", port));
                connections.Add(rpc);
                bool? answer = null;
                rpc.Register<ZPackage>("PeerInfo", (r, info) => answer = true);
                rpc.Register("Disconnect", r => answer = false);
                ZPackage hello = new ZPackage();
                hello.Write(7000L + i);
                hello.Write("Knocker" + i);
                hello.Write(0L);
                hello.Write(Application.version);
                hello.Write(UserInfo.IdFor("Knocker" + i).ToString());
                rpc.Invoke("PeerInfo", hello);
                Assert.True(Engine.RunUntil(() => { rpc.Update(); return answer.HasValue; }, 20), "the server never answered player " + (i + 1));
                admitted.Add(answer.Value);
            }
            return admitted;
        }

        [Fact]
        public void ADedicatedServerLetsInMostPlayersWhileAHostKeepsTheGamesTen()
        {
            List<ZRpc> connections = new List<ZRpc>();
            GameStart.Stop();
            Process server = null;
            try
            {
                // The game's own on a dedicated server: ten players, the eleventh is turned away.
                game.EnsureServer();
                Assert.Equal(Enumerable.Repeat(true, 10).Append(false), Knock(game.Port, 11, connections));
                connections.ForEach(c => c.Dispose());
                connections.Clear();

                // Raised to 11: the eleventh comes in, the twelfth does not.
                int port = Game.FreePort();
                server = OwnServer(port, "[0 - Features]\nMost players = 11\n", new ConcurrentQueue<string>());
                Assert.Equal(Enumerable.Repeat(true, 11).Append(false), Knock(port, 12, connections));
                connections.ForEach(c => c.Dispose());
                connections.Clear();

                // A host playing in their own game keeps ten, themselves counted.
                PlayerCap.MostPlayers.Value = 20;
                port = Game.FreePort();
                GameStart.Start(GameStart.Role.Host, port, "Hostess");
                Engine.Run(3);
                Assert.Equal(Enumerable.Repeat(true, 9).Append(false), Knock(port, 10, connections));
            }
            finally { PlayerCap.MostPlayers.Value = 10; connections.ForEach(c => c.Dispose()); Leave(); StopServer(server); }
        }

        [Fact]
        public void NetworkPacingSetsHowMuchThisMachineSendsAtOnceAndHowOften()
        {
            game.JoinServer("Pacer");
            ISocket socket = ZNet.instance.GetServerPeer().m_socket;
            // Bytes sent in so many frames, with a backlog of world changes of this machine's own waiting.
            int Sent(int frames)
            {
                for (int i = 0; i < 200; i++)
                {
                    ZDO change = ZDOMan.instance.CreateNewZDO(new Vector3(i, 0, 900), 0);
                    change.Persistent = false;
                    change.Set("text", new string('x', 1000));
                }
                socket.GetAndResetStats(out _, out _);
                // Each frame the line has time to take what was queued, as a real frame's length gives it.
                for (int i = 0; i < frames; i++) { Engine.Frame(); System.Threading.Thread.Sleep(5); }
                System.Threading.Thread.Sleep(300);
                socket.GetAndResetStats(out int sent, out _);
                return sent;
            }
            try
            {
                // The game's own: 10 KB a send, twenty sends a second (one each three frames of 0.02 s).
                Sent(6);
                Assert.InRange(Sent(3), 8 * 1024, 12 * 1024);
                int gameRate = Sent(30);
                Assert.InRange(gameRate, 80 * 1024, 120 * 1024);
                NetworkPacing.QueueKilobytes.Value = 40;
                Assert.InRange(Sent(3), 36 * 1024, 44 * 1024);
                NetworkPacing.QueueKilobytes.Value = 0;
                NetworkPacing.UpdateRatePercent.Value = 50;
                Sent(6);
                Assert.InRange(Sent(30), gameRate * 4 / 10, gameRate * 6 / 10);
            }
            finally { NetworkPacing.QueueKilobytes.Value = 0; NetworkPacing.UpdateRatePercent.Value = 100; Leave(); }
        }

        [Fact]
        public void SmoothWorldSavesCopyOnlyWhatIsWrittenAndWriteTheSameFile()
        {
            Host();
            Set(Plugin.DetailedLog, true);
            try
            {
                for (int i = 0; i < 6; i++)
                {
                    ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(i, 0, 0), 0);
                    zdo.Persistent = i % 2 == 0;
                    zdo.Set("n", i);
                    zdo.Set("name", "thing " + i);
                }
                int all = ZDOMan.instance.AllZDOs().Count(), written = ZDOMan.instance.AllZDOs().Count(z => z.Persistent);
                string file = Game.SavedWorld(ZNet.m_worldName);
                ZNet.instance.SaveWorldAndPlayerProfiles();
                byte[] gameSave = File.ReadAllBytes(file);
                Assert.Contains(game.Logs, l => l.Contains("copying the data of " + all + " objects for the " + written + " it writes"));
                Set(HearthSave.Smooth, true);
                ZNet.instance.SaveWorldAndPlayerProfiles();
                // The same file after the world's clock.
                Assert.Equal(gameSave.Skip(8), File.ReadAllBytes(file).Skip(8));
                Assert.Contains(game.Logs, l => l.Contains("The world save held the game for") && l.Contains("copying the data of " + written + " objects for the " + written + " it writes"));
            }
            finally { Set(HearthSave.Smooth, false); Set(Plugin.DetailedLog, false); Leave(); File.Delete(Game.SavedWorld(ZNet.m_worldName)); }
        }

        [Fact]
        public void LighterGraphicsSnowThinsTheSnowstormsFlakesOnThisScreen()
        {
            Host();
            try
            {
                EnvMan.instance.m_debugEnv = "SnowStorm";
                Engine.Run(2);
                ParticleSystem flakes = EnvMan.instance.GetComponentsInChildren<ParticleSystem>(true).Single(p => p.gameObject.name.StartsWith("SnowFlakes"));
                float Rate(string snow) { HearthSnow.Snow.Value = snow; Engine.Run(1); return flakes.emission.rateOverTimeMultiplier; }
                Assert.Equal(1000f, Rate("Preset"));
                Assert.Equal(500f, Rate("Less"));
                Assert.Equal(200f, Rate("Least"));
                Assert.Equal(1000f, Rate("Keep"));
                LowSpec.Lighter = true;
                Assert.Equal(500f, Rate("Preset"));
            }
            finally { LowSpec.Lighter = false; HearthSnow.Snow.Value = "Preset"; Leave(); }
        }
    }
}
