using System.Linq;
using BepInEx.Configuration;
using MidgardPlus;
using MidgardPlus.Content;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>MidgardPlus companion jobs at a fermenter and barracks orders from a client, run from its start as the host loads it.</summary>
    [Collection("game")]
    public class MidgardJobsTests : System.IDisposable
    {
        private readonly Game game;
        public MidgardJobsTests(Game game) { this.game = game; }

        public void Dispose()
        {
            foreach (ConfigEntryBase entry in new ConfigEntryBase[] { Plugin.CompanionsEnabled.Entry, Plugin.CompanionJobs.Entry })
                entry.BoxedValue = entry.DefaultValue;
            GameStart.Stop();
        }

        /// <summary>Blows a companion horn from hotbar slot 1 and returns the companion that came.</summary>
        private static CompanionBehaviour Blow(Player player)
        {
            GameObject horn = ObjectDB.instance.GetItemPrefab("MP_CompanionHorn");
            ItemDrop.ItemData item = horn.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = horn;
            Assert.True(player.GetInventory().AddItem(item, new Vector2i(0, 0)));
            CompanionBehaviour[] before = Object.FindObjectsOfType<CompanionBehaviour>();
            Input.Tap(KeyCode.Alpha1);
            Engine.Run(3);
            return Object.FindObjectsOfType<CompanionBehaviour>().Single(c => !before.Contains(c));
        }

        [Fact]
        public void UseOnAFermenterMakesTheFollowingCompanionItsCookAndUseAgainSendsItBack()
        {
            GameStart.Start(GameStart.Role.Host, Game.FreePort(), "Vintner");
            Engine.Run(3);
            Plugin.CompanionsEnabled.Entry.Value = true;
            Plugin.CompanionJobs.Entry.Value = true;
            Engine.Run(3);
            Player player = Player.m_localPlayer;
            CompanionBehaviour companion = Blow(player);
            // The content has no fermenter piece: one is placed 2 m before him.
            GameObject go = new GameObject("fermenter") { layer = LayerMask.NameToLayer("piece") };
            go.transform.position = player.transform.position + player.transform.forward * 2f;
            go.AddComponent<ZNetView>();
            go.AddComponent<BoxCollider>();
            go.AddComponent<Piece>().SetCreator(player.GetPlayerID());
            Fermenter barrel = go.AddComponent<Fermenter>();
            barrel.m_name = "$piece_fermenter";
            Engine.Run(2);
            Assert.Same(go, player.GetHoverObject());
            Assert.Contains("to cook here", barrel.GetHoverText());

            Input.Tap(KeyCode.E);
            Engine.Run(3);
            ZDO zdo = companion.Zdo;
            Assert.Equal((int)JobKind.Cook, zdo.GetInt("MP_Job", 0));
            Assert.True(Vector3.Distance(go.transform.position, zdo.GetVec3("MP_JobAt", Vector3.zero)) < 0.01f);
            Assert.Contains(MessageHud.instance.m_shown, m => m.text.EndsWith("cooks here now."));

            // None follows him now: use sends his cook back to following.
            Input.Tap(KeyCode.E);
            Engine.Run(3);
            Assert.Equal(0, zdo.GetInt("MP_Job", -1));
            Assert.Equal("Vintner", zdo.GetString(ZDOVars.s_follow, ""));
            Assert.Contains(MessageHud.instance.m_shown, m => m.text.EndsWith("follows you again."));
        }

        /// <summary>A server setting changed the way the admin panel asks for it (the server takes one request a peer each quarter second).</summary>
        private static void ServerSet(string key, string value)
        {
            System.Threading.Thread.Sleep(300);
            ZPackage ask = new ZPackage();
            foreach (string word in new[] { "midgardplus", "0 - Features", key, value }) ask.Write(word);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.instance.GetServerPeer().m_uid, AdminPanel.SetRpc, ask);
        }

        private static void Order(ZDOID id, int code, string arg)
        {
            ZPackage order = new ZPackage();
            order.Write(ZDOID.None);
            order.Write(id);
            order.Write(id.ToString());
            order.Write(code);
            order.Write(arg);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.instance.GetServerPeer().m_uid, CompanionBarracks.OrderRpc, order);
        }

        [Fact]
        public void BarracksOrderFromAClientForAnotherPlayersCompanionIsRefusedByTheServer()
        {
            // The admin has a companion on the dedicated server, then leaves it there.
            game.JoinServer(Game.ServerAdmin);
            ServerSet("Companions", "true");
            Assert.True(Engine.RunUntil(() => Plugin.CompanionsEnabled.Value, 10));
            ZDOID id = Blow(Player.m_localPlayer).Zdo.m_uid;
            ServerSet("Companions", "false");
            Assert.True(Engine.RunUntil(() => !Plugin.CompanionsEnabled.Value, 10));
            GameStart.Stop();

            // Another player orders it renamed: the server refuses and it keeps its name.
            game.JoinServer("Bystander");
            Assert.True(Engine.RunUntil(() => ZDOMan.instance.GetZDO(id) != null, 10));
            Order(id, 4, "Stolen");
            Assert.NotNull(game.RunUntilServer(l => l.Contains("Bystander gave a barracks order to a companion that is not theirs."), 10));
            Engine.RunSeconds(0.5f);
            Assert.Equal("", ZDOMan.instance.GetZDO(id).GetString(CompanionBehaviour.NameKey, ""));
            GameStart.Stop();

            // Its owner dismisses it from the barracks, which the server carries out.
            game.JoinServer(Game.ServerAdmin);
            Order(id, 7, "");
            Assert.NotNull(game.RunUntilServer(l => l.Contains("was dismissed and leaves."), 10));
        }
    }
}
