// Tests of 002 MidgardPlus: the wards' guard of portals, stations and crops, tombstone locks, the arrival message,
// player versus player, the Valkyrie ride and read tutorials, shared map markers and lifts, tried from the plugins'
// start with the game's own values first, then with a dedicated server's values where the setting is a server's.
using System;
using System.Collections.Concurrent;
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
        private const long Outsider = 4242L;

        /// <summary>A tombstone with a container, of an owner, at a place.</summary>
        private static TombStone Grave(Vector3 at, long owner, string name)
        {
            TombStone tomb = Spawn<TombStone>("Player_tombstone", at);
            tomb.gameObject.AddComponent<Container>();
            tomb.Setup(name, owner);
            return tomb;
        }

        /// <summary>Whether the use key opens the tombstone.</summary>
        private static bool Opens(TombStone tomb)
        {
            InventoryGui.instance.Hide();
            Player.m_localPlayer.Interact(tomb.gameObject, false, false);
            return InventoryGui.IsVisible();
        }

        [Fact]
        public void WardsGuardPortalsStationsBedsAndCropsFromPlayersTheyDoNotLetIn()
        {
            // Inside an outsider's ward: a portal linked to one far off, a workbench, a smelter, a bed under a roof, a bush.
            Vector3 ward = new Vector3(40, 0, 40);
            bool[] Tries(Player me)
            {
                Ward(ward, Outsider);
                TeleportWorld portal = Built<TeleportWorld>("portal_wood", ward + new Vector3(3, 0, 0), Outsider);
                TeleportWorld far = Built<TeleportWorld>("portal_wood", new Vector3(400, 0, 400), Outsider);
                portal.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tag, "home");
                far.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tag, "home");
                CraftingStation bench = Built<CraftingStation>("piece_workbench", ward + new Vector3(-3, 0, 0), Outsider);
                Smelter smelter = Built<Smelter>("smelter", ward + new Vector3(0, 0, 3), Outsider);
                smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Prefab("CopperOre").GetComponent<ItemDrop>(), m_to = Prefab("Copper").GetComponent<ItemDrop>() });
                Give(me, "CopperOre", 2);
                Bed bed = Built<Bed>("bed", ward + new Vector3(0, 0, -3), Outsider);
                GameObject roof = new GameObject("roof") { layer = LayerMask.NameToLayer("piece") };
                Made.Add(roof);
                roof.transform.position = ward + new Vector3(0, 3, -3);
                roof.AddComponent<BoxCollider>().size = new Vector3(4, 0.2f, 4);
                Pickable bush = Place<Pickable>("Pickable_Raspberry", ward + new Vector3(5, 0, 5));
                Engine.Run(2);
                me.transform.position = portal.transform.position;
                Engine.Run(2);
                bool went = Vector3.Distance(me.transform.position, far.transform.position) < 3f;
                me.transform.position = ward;
                me.Interact(bench.gameObject, false, false);
                bool crafts = me.GetCurrentCraftingStation() == bench;
                InventoryGui.instance.Hide();
                me.Interact(smelter.gameObject, false, false);
                me.Interact(bed.gameObject, false, false);
                me.Interact(bush.gameObject, false, false);
                Engine.Run(2);
                return new[] { went, crafts, smelter.GetQueueSize() == 1, bed.GetOwner() == me.GetPlayerID(), bush.GetPicked() };
            }

            Host();
            try { Assert.Equal(new[] { true, true, true, true, true }, Tries(Player.m_localPlayer)); }
            finally { Leave(); }

            Process server = JoinOwnServer("[6 - World]\nWards guard portals = true\nWards guard stations and beds = true\nWards guard crops = true\n",
                "Guest", () => WardGuard.Portals.Value && WardGuard.Stations.Value && WardGuard.Crops.Value, out _);
            try
            {
                Player me = Player.m_localPlayer;
                // The server's settings notice may come after the refusal, so it is looked for among the messages since the tries.
                int shown = MessageHud.instance.m_shown.Count;
                Assert.Equal(new[] { false, false, false, false, false }, Tries(me));
                Assert.Contains(MessageHud.instance.m_shown.Skip(shown), m => m.text == "$msg_privatezone");
                // A workbench the player built inside the same ward stays theirs; outside any ward everything works.
                CraftingStation mine = Built<CraftingStation>("piece_workbench", ward + new Vector3(-6, 0, 0), me.GetPlayerID());
                me.Interact(mine.gameObject, false, false);
                Assert.Equal(mine, me.GetCurrentCraftingStation());
                InventoryGui.instance.Hide();
                Pickable open = Place<Pickable>("Pickable_Raspberry", new Vector3(200, 0, 0));
                Engine.Run(2);
                me.Interact(open.gameObject, false, false);
                Engine.Run(2);
                Assert.True(open.GetPicked());
            }
            finally { Leave(); StopServer(server); }
        }

        [Fact]
        public void TombstonesOpenToTheOwnerTheirGroupAndGodModeUntilTheirLockMinutesPass()
        {
            Host();
            try { Assert.True(Opens(Grave(new Vector3(10, 0, 10), Outsider, "Outsider"))); }
            finally { Leave(); }

            Process server = JoinOwnServer("[6 - World]\nWho can open a tombstone = Owner and group\nTombstone lock minutes = 30\nParties = true\n",
                "Mourner", () => TombLock.Who.Value == "Owner and group" && TombLock.Minutes.Value == 30, out int port);
            string root = ChildHost.NewRoot("midgard-tombs", new[] { "GroupsDriver" });
            try
            {
                Player me = Player.m_localPlayer;
                TombStone theirs = Grave(new Vector3(10, 0, 10), Outsider, "Outsider");
                Assert.False(Opens(theirs));
                Assert.Equal("Only the one who died here, their party and their guild may open this tombstone.", LastMessage());
                Assert.EndsWith("Locked for 30 more minutes", theirs.GetHoverText());
                Assert.True(Opens(Grave(new Vector3(12, 0, 10), me.GetPlayerID(), "Mourner")));
                me.SetGodMode(true);
                Assert.True(Opens(theirs));
                me.SetGodMode(false);
                // Thirty minutes after the death it opens to anyone: this one fell at the clock's start, a day and a half before the world's.
                TombStone old = Grave(new Vector3(14, 0, 10), Outsider, "Outsider");
                old.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_timeOfDeath, 1L);
                Assert.True(Opens(old));
                Assert.DoesNotContain("Locked", old.GetHoverText());

                // A party member's grave opens once they are in this player's party.
                using ChildHost friend = ChildHost.Start("client", root, port, "Friend");
                Assert.True(friend.WaitFor("READY id=", 30), string.Join("\n", friend.Lines));
                long friendId = long.Parse(friend.Lines.First(l => l.StartsWith("READY id=")).Substring("READY id=".Length));
                TombStone friends = Grave(new Vector3(16, 0, 10), friendId, "Friend");
                Assert.False(Opens(friends));
                Engine.RunUntil(() => ZDOMan.instance.AllZDOs().Any(z => z.GetLong(ZDOVars.s_playerID, 0L) == friendId), 10);
                Chat.instance.Type("/party invite Friend");
                Chat.instance.InputText();
                Assert.True(Engine.RunUntil(() => friend.Lines.Contains("MESSAGE You joined the party of Mourner."), 20), string.Join("\n", friend.Lines));
                Assert.True(Engine.RunUntil(() => Opens(friends), 10));
            }
            finally { Leave(); StopServer(server); ChildHost.Delete(root); }
        }

        [Fact]
        public void TheArrivalShoutAndPlayerVersusPlayerFollowTheServer()
        {
            string[] Heard() => Chat.instance.m_chatBuffer.Where(l => l.Contains("$text_player_arrived")).ToArray();
            bool ShoutPin() => Minimap.instance.GetAllPins().Any(p => p.m_type == Minimap.PinType.Shout);

            // The game's own: the joining player shouts, seen on the map; the PvP tick is the player's own. Off: nothing is said.
            Host();
            try
            {
                Engine.Run(3);
                Assert.Equal(new[] { "[shout] Tester: $text_player_arrived" }, Heard());
                Assert.True(ShoutPin());
                Player.m_localPlayer.SetPVP(true);
                Assert.True(Player.m_localPlayer.IsPVPEnabled());
                Player.m_localPlayer.SetPVP(false);
                Assert.False(Player.m_localPlayer.IsPVPEnabled());
            }
            finally { Leave(); }
            Set(MultiplayerTweaks.Arrival, "Off");
            Host();
            try { Engine.Run(3); Assert.Empty(Heard()); }
            finally { Leave(); Set(MultiplayerTweaks.Arrival, "As in the game"); }

            // No shout: a player joining beside this one is heard as talk, with no mark on the map. PvP is on for everyone.
            Process server = JoinOwnServer("[6 - World]\nArrival message = No shout\nPlayer versus player = Always on\n",
                "Listener", () => MultiplayerTweaks.Pvp.Value == "Always on", out int port);
            string root = ChildHost.NewRoot("midgard-arrival", new[] { "GroupsDriver" });
            try
            {
                Player me = Player.m_localPlayer;
                Assert.True(Engine.RunUntil(() => me.IsPVPEnabled(), 5));
                me.SetPVP(false);
                Assert.True(me.IsPVPEnabled());
                using ChildHost arriver = ChildHost.Start("client", root, port, "Arriver");
                Assert.True(arriver.WaitFor("READY id=", 30), string.Join("\n", arriver.Lines));
                Assert.True(Engine.RunUntil(() => Heard().Contains("Arriver: $text_player_arrived"), 10), string.Join("\n", Chat.instance.m_chatBuffer));
                Assert.False(ShoutPin());
                long arriverId = long.Parse(arriver.Lines.First(l => l.StartsWith("READY id=")).Substring("READY id=".Length));
                Assert.True(Engine.RunUntil(() => ZDOMan.instance.AllZDOs().Any(z => z.GetLong(ZDOVars.s_playerID, 0L) == arriverId && z.GetBool(ZDOVars.s_pvp)), 10), "the other player's PvP is not on");
            }
            finally { Leave(); StopServer(server); ChildHost.Delete(root); }
        }

        [Fact]
        public void ANewCharacterSkipsTheValkyrieAndTurnedOffTutorialsCountAsRead()
        {
            Host();
            Player me = Player.m_localPlayer;
            void SpawnNew() { global::Game.instance.GetPlayerProfile().m_firstSpawn = true; me.transform.position = Vector3.zero; me.OnSpawned(); Engine.Run(2); }
            try
            {
                // The game's own: the Valkyrie carries a new character down with the opening text; a tutorial turned off stays unread.
                SpawnNew();
                Assert.True(me.transform.position.y > 50f);
                Assert.Equal("$intro_text", LastMessage());
                Engine.RunSeconds(11f);
                Assert.Equal(Vector3.zero, me.transform.position);
                PlayerPrefs.SetInt("TutorialsEnabled", 0);
                me.ShowTutorial("hammer");
                Assert.False(me.HaveSeenTutorial("hammer"));

                // Both on: the character stands at once with no text; the game's tutorial is read, the mod's own news waits.
                MultiplayerTweaks.SkipValkyrie.Entry.Value = true;
                MultiplayerTweaks.TutorialsRead.Entry.Value = true;
                MessageHud.instance.m_shown.Clear();
                SpawnNew();
                Assert.Equal(Vector3.zero, me.transform.position);
                Assert.Empty(MessageHud.instance.m_shown);
                Assert.Empty(UnityEngine.Object.FindObjectsOfType<Valkyrie>());
                me.ShowTutorial("hammer");
                Assert.True(me.HaveSeenTutorial("hammer"));
                Assert.False(BossHugin.Show(me, "mp_rumour_test", "A rumour", "Hugin", "Rumour"));
                Assert.False(me.HaveSeenTutorial("mp_rumour_test"));
            }
            finally
            {
                PlayerPrefs.SetInt("TutorialsEnabled", 1);
                MultiplayerTweaks.SkipValkyrie.Entry.Value = false;
                MultiplayerTweaks.TutorialsRead.Entry.Value = false;
                Leave();
            }
        }

        [Fact]
        public void ServerMapShareKeepsPlacedMarkersWhichOnlyTheirPlacerTakesAway()
        {
            bool Has(string name, long from) => Minimap.instance.GetAllPins().Any(p => p.m_name == name && p.m_ownerID == from);
            int port = Game.FreePort();
            string kept = Path.Combine(game.Root, "server-" + port, "save", "worlds_local", "StandInWorld.mapmarkers");
            // The server kept an outsider's marker from an earlier session.
            Directory.CreateDirectory(Path.GetDirectoryName(kept));
            File.WriteAllText(kept, "Steam_1|" + Outsider + "|0|300|300|Their camp\n");

            // The game's own: no markers go anywhere.
            Host();
            try
            {
                Minimap.instance.AddPin(new Vector3(10, 0, 10), Minimap.PinType.Icon0, "Mine", true, false);
                Engine.Run(400);
                Assert.False(File.Exists(Path.Combine(Application.persistentDataPath, "worlds_local", "StandInWorld.mapmarkers")));
            }
            finally { Leave(); }

            Process server = OwnServer(port, "[6 - World]\nServer map share = Everyone\nServer map shares markers = true\n", new ConcurrentQueue<string>());
            void Join()
            {
                GameStart.Start(GameStart.Role.Client, port, "Marker");
                Assert.True(Engine.RunUntil(() => ZNet.instance.GetServerPeer() != null && Player.m_localPlayer != null && MapShare.Markers.Value, 20), "the server's settings did not come");
            }
            try
            {
                // A marker of this player's goes to the server with the outsider's coming back; a death marker stays home.
                Join();
                Assert.True(Engine.RunUntil(() => Has("Their camp", Outsider), 15), "the kept marker did not come");
                Minimap.instance.AddPin(new Vector3(50, 0, 50), Minimap.PinType.Icon1, "Camp", true, false);
                Minimap.instance.AddPin(new Vector3(60, 0, 60), Minimap.PinType.Death, "Here I fell", true, false);
                Assert.True(Engine.RunUntil(() => File.ReadAllText(kept).Contains("Camp"), 15), "the marker did not reach the server");
                Assert.DoesNotContain("Here I fell", File.ReadAllText(kept));
                // Taking someone else's marker off only takes it off this map.
                Minimap.instance.RemovePin(Minimap.instance.GetAllPins().Single(p => p.m_name == "Their camp"));
                Engine.RunUntil(() => false, 6);
                Assert.Contains("Their camp", File.ReadAllText(kept));
                Leave();

                // A fresh map on the next join gets both back, its own as its own; taking its own off takes it off the server.
                Join();
                Assert.True(Engine.RunUntil(() => Has("Camp", 0L) && Has("Their camp", Outsider), 15), "the markers did not come back");
                Minimap.instance.RemovePin(Minimap.instance.GetAllPins().Single(p => p.m_name == "Camp"));
                Assert.True(Engine.RunUntil(() => !File.ReadAllText(kept).Contains("|Camp"), 15), "the marker stayed on the server");
            }
            finally { Leave(); StopServer(server); }
        }

        [Fact]
        public void ALiftRidesToItsHeightForWhoTheWardLetsInHaltsOverSomeoneAndComesToAPlate()
        {
            // The game's own: no lift in the hammer.
            Host();
            try
            {
                PieceTable hammer = Prefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
                Assert.False(hammer.m_pieces.Single(p => p.name == PackDoors.LiftName).GetComponent<Piece>().m_enabled);
            }
            finally { Leave(); }

            Vector3 at = new Vector3(30, 0, 30);
            Process server = JoinOwnServer("[3 - Building]\nLifts = true\nPressure plates = true\n", "Rider", () => PackDoors.Lifts.Value && PackDoors.Plates.Value, out int port);
            try
            {
                // Built by this player, who leaves: the server has it from then on.
                PackDoors.Lift built = Place<PackDoors.Lift>(PackDoors.LiftName, at);
                Assert.True(built.Interact(Player.m_localPlayer, false, true));
                TextInput.instance.Type("height 4, speed 4");
                Engine.RunUntil(() => false, 1.5);
                Leave();
                GameStart.Start(GameStart.Role.Client, port, "Rider");
                Assert.True(Engine.RunUntil(() => Player.m_localPlayer != null && UnityEngine.Object.FindObjectsOfType<PackDoors.Lift>().Length == 1 && PackDoors.Lifts.Value, 20), "the lift did not come");
                Player me = Player.m_localPlayer;
                PackDoors.Lift lift = UnityEngine.Object.FindObjectsOfType<PackDoors.Lift>().Single();
                Assert.False(lift.GetComponent<ZNetView>().IsOwner());
                Assert.Equal("height 4, speed 4", lift.GetText());
                Transform platform = lift.transform.Find("platform");

                // Standing on it, the use key sends it up, with the player on it; again, it comes down.
                me.transform.position = at;
                Assert.True(lift.Interact(me, false, false));
                Assert.True(Engine.RunUntil(() => platform.position.y >= 4f, 10), "the lift did not go up");
                Assert.Equal(4f, me.transform.position.y, 2);
                lift.Interact(me, false, false);
                Assert.True(Engine.RunUntil(() => platform.position.y <= 0f, 10), "the lift did not come down");
                Assert.Equal(0f, me.transform.position.y, 2);

                // Sent up, then down onto the player standing under it: it halts above their head.
                lift.Interact(me, false, false);
                Assert.True(Engine.RunUntil(() => platform.position.y >= 4f, 10));
                me.transform.position = at + new Vector3(0.5f, 0, 0);
                Engine.RunUntil(() => false, 0.5);
                lift.Interact(me, false, false);
                Engine.RunUntil(() => false, 2);
                Assert.InRange(platform.position.y, 1.8f, 3.9f);

                // A plate beside it calls it to the plate's floor, the ground or the upper one; behind an outsider's ward the use key does nothing.
                PackDoors.Plate ground = Place<PackDoors.Plate>(PackDoors.PlateName, at + new Vector3(-2, 0, 0));
                PackDoors.Plate upper = Place<PackDoors.Plate>(PackDoors.PlateName, at + new Vector3(2, 4, 0));
                me.transform.position = ground.transform.position;
                Assert.True(Engine.RunUntil(() => platform.position.y <= 0f, 10), "the plate did not call the lift down");
                me.transform.position = upper.transform.position;
                Assert.True(Engine.RunUntil(() => platform.position.y >= 4f, 10), "the plate did not call the lift up");
                me.transform.position = at + new Vector3(10, 0, 0);
                Ward(at + new Vector3(3, 0, 0), Outsider);
                Engine.Run(2);
                Assert.False(lift.Interact(me, false, false));
            }
            finally { Leave(); StopServer(server); }
        }
    }
}
