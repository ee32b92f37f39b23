// Tests of 002_MidgardPlus's jobs that wait on the stand-in's answers (the water level), run through the plugin as the host loads it.
using MidgardPlus.Content;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class MidgardStandInJobsTests
    {
        private readonly Game game;
        public MidgardStandInJobsTests(Game game) { this.game = game; }

        private static WearNTear Built(string name, Vector3 at)
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            go.AddComponent<Piece>().m_name = "$piece_" + name;
            go.AddComponent<BoxCollider>();
            go.AddComponent<WearNTear>().m_materialType = WearNTear.MaterialType.Wood;
            go.SetActive(true);
            return go.GetComponent<WearNTear>();
        }

        [Fact]
        public void WoodStandingInTheSeaKeepsItsWearInTheRainWhileWoodOnLandWears()
        {
            GameStart.Start(GameStart.Role.Host, Game.FreePort(), "Docker");
            Engine.Run(3);
            string was = EnvMan.instance.m_debugEnv;
            Waterproofing.DryDocks.Entry.Value = true;
            // The sea's surface is at -10: a jetty post stands in it, a wall on the land ten metres above.
            WearNTear jetty = Built("wood_pole", new Vector3(10, -10, 0));
            WearNTear wall = Built("wood_wall", new Vector3(14, 0, 0));
            try
            {
                EnvMan.instance.m_debugEnv = "Rain";
                Engine.RunSeconds(130f);
                Assert.Equal(1f, jetty.GetHealthPercentage());
                Assert.True(wall.GetHealthPercentage() < 1f);
            }
            finally
            {
                EnvMan.instance.m_debugEnv = was;
                Waterproofing.DryDocks.Entry.Value = false;
                Object.DestroyImmediate(jetty.gameObject);
                Object.DestroyImmediate(wall.gameObject);
                GameStart.Stop();
            }
        }
    }
}
