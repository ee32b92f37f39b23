// Tests of the world's clock as the parts read it: a night slept through 002's panel moves on what 001 shows of a crop.
using UnityEngine;
using Xunit;

namespace Tests
{
    public partial class MidgardAdminTests
    {
        [Fact]
        public void ASleptNightGrowsTheCropsByTheNightsTime()
        {
            Host();
            try
            {
                OpenPanel();
                // Evening of the world's fifth day, a carrot with 1000.5 s of growth left.
                ZNet.instance.SetNetTime(EnvMan.instance.m_dayLengthSec * 5.9);
                Plant sapling = Object.Instantiate(ZNetScene.instance.GetPrefab("sapling_carrot"), new Vector3(6f, 0f, 6f), Quaternion.identity).GetComponent<Plant>();
                Made.Add(sapling.gameObject);
                Engine.Run(2);
                sapling.m_needCultivatedGround = false;
                sapling.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().AddSeconds(1000.5 - sapling.GetGrowTime()).Ticks);
                sapling.UpdateHealth(sapling.TimeSincePlanted());
                Assert.EndsWith("\nGrows in 16m 41s", sapling.GetHoverText());

                // Sleeping to the morning passes the last quarter of the day, 300 s: the crop has grown by them.
                Run("sleep");
                Assert.EndsWith("\nGrows in 11m 41s", sapling.GetHoverText());
            }
            finally { Leave(); }
        }
    }
}
