// 002 MidgardPlus's admin tools whose result the stand-in works out (the foods a player has eaten), run from the plugin's start.
using UnityEngine;
using Xunit;

namespace Tests
{
    public partial class MidgardAdminTests
    {
        [Fact]
        public void PukeEmptiesTheFoodsEaten()
        {
            Host();
            try
            {
                Player me = Player.m_localPlayer;
                me.EatFood(ObjectDB.instance.GetItemPrefab("Raspberry").GetComponent<ItemDrop>().m_itemData.Clone());
                me.EatFood(ObjectDB.instance.GetItemPrefab("Bread").GetComponent<ItemDrop>().m_itemData.Clone());
                Assert.Equal(2, me.GetFoods().Count);
                OpenPanel();
                Run("puke");
                Assert.Empty(me.GetFoods());
            }
            finally { Leave(); }
        }
    }
}
