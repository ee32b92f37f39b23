// The local player's id is its character's, the same from one session to the next, and a host's saved world is read
// back as it starts again: what the player built there is still theirs, and not another's.
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class PlayerIdAndWorldSaveTests
    {
        private readonly Game game;
        public PlayerIdAndWorldSaveTests(Game game) { this.game = game; }

        private const string World = "KeptWorld";

        private static void Host(string player)
        {
            GameStart.Start(GameStart.Role.Host, Game.FreePort(), player, World);
            Engine.Run(3);
        }

        /// <summary>The one object of the world made from that prefab.</summary>
        private static T Only<T>(string prefab) where T : Component =>
            ZNetScene.instance.FindInstance(ZDOMan.instance.AllZDOs().Single(z => z.GetPrefab() == prefab.GetStableHashCode())).GetComponent<T>();

        /// <summary>Whether the local player may open the chest (the game's own check).</summary>
        private static bool Opens(Container chest) =>
            (bool)typeof(Container).GetMethod("CheckAccess", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(chest, new object[] { Player.m_localPlayer.GetPlayerID() });

        [Fact]
        public void AHostStartedAgainAsTheSamePlayerStillOwnsItsPrivateChestAndWard()
        {
            try
            {
                Host("Keeper");
                long id = Player.m_localPlayer.GetPlayerID();
                foreach ((string prefab, float z) in new[] { ("piece_chest_wood", 3f), ("guard_stone", -3f) })
                    Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(0, 0, z), Quaternion.identity).GetComponent<Piece>().SetCreator(id);
                Assert.Equal(Container.PrivacySetting.Private, Only<Container>("piece_chest_wood").m_privacy);
                double later = ZNet.instance.GetTimeSeconds() + 5000;
                ZNet.instance.SetNetTime(later);
                ZNet.instance.SaveWorldAndPlayerProfiles();
                GameStart.Stop();

                Host("Keeper");
                Assert.Equal(id, Player.m_localPlayer.GetPlayerID());
                Assert.True(ZNet.instance.GetTimeSeconds() >= later);
                Assert.Single(ZDOMan.instance.AllZDOs(), z => z.GetPrefab() == "Player".GetStableHashCode());
                Container chest = Only<Container>("piece_chest_wood");
                Assert.True(Opens(chest));
                Assert.True(Only<PrivateArea>("guard_stone") != null && PrivateArea.CheckAccess(chest.transform.position));
                GameStart.Stop();

                Host("Visitor");
                Assert.NotEqual(id, Player.m_localPlayer.GetPlayerID());
                Assert.False(Opens(Only<Container>("piece_chest_wood")));
                Assert.False(PrivateArea.CheckAccess(Vector3.zero));
            }
            finally
            {
                GameStart.Stop();
                File.Delete(Game.SavedWorld(World));
            }
        }
    }
}
