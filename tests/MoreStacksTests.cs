/*
 * Tests a stack-size multiplier applied to the item database. Each new database gets its stackable
 * items scaled by the local setting. A connected server's value overrides that setting until the
 * game stops. Each test stops the game, and the first restores the multiplier, so later tests
 * start from the local value of four.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class MoreStacksTests
    {
        private readonly Game game;
        public MoreStacksTests(Game game) { this.game = game; }

        /// <summary>
        /// The object stays inactive while the items are added, so the component sees the full item
        /// list when it activates. The sizes are already scaled when this returns.
        /// </summary>
        private static ObjectDB NewDatabase()
        {
            GameObject go = new GameObject("db");
            go.SetActive(false);
            ObjectDB db = go.AddComponent<ObjectDB>();
            db.m_items.AddRange(GameContent.Items);
            go.SetActive(true);
            return db;
        }

        private static int Stack(ObjectDB db, string item) => db.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
        /// <summary>The database's items that stack (the count the multiplier reports).</summary>
        private static int Stackables(ObjectDB db) => db.m_items.Count(i => i.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize > 1);

        [Fact]
        public void StackMultiplierScalesStackablesOnceAndCountsLowValuesAsOne()
        {
            GameStart.Stop();
            ObjectDB db = NewDatabase();
            Assert.Equal(50 * 4, Stack(db, "Wood"));
            Assert.Equal(999 * 4, Stack(db, "Coins"));
            Assert.Equal(1, Stack(db, "SwordBronze"));
            Assert.Contains(game.Logs, l => l == "MoreStacks: Stack size x4 applied to " + Stackables(db) + " item(s)");

            // Copying the database into itself must not scale it again: Wood stays at 50 × 4 =
            // 200, not 800.
            db.CopyOtherDB(db);
            Assert.Equal(50 * 4, Stack(db, "Wood"));

            // A multiplier of zero counts as one, so Wood keeps its base 50. The finally block
            // puts four back even if the assertion fails.
            MoreStacks.Plugin.Multiplier.Value = 0;
            try { Assert.Equal(50, Stack(NewDatabase(), "Wood")); }
            finally { MoreStacks.Plugin.Multiplier.Value = 4; }
            Object.DestroyImmediate(db.gameObject);
        }

        [Fact]
        public void ServerMultiplierRulesTheClientUntilShutdown()
        {
            game.JoinServer("Stacker");
            // The server's value of eight arrives later, so the test polls for up to 20 seconds
            // for Wood to reach 400.
            Assert.True(Engine.RunUntil(() => Stack(ObjectDB.instance, "Wood") == 50 * 8, 20));
            Assert.Contains(game.Logs, l => l == "MoreStacks: Stack size x8 applied to " + Stackables(ObjectDB.instance) + " item(s) (server value)");

            // After stopping, a new database falls back to the local value: 50 × 4 = 200.
            GameStart.Stop();
            Assert.Equal(50 * 4, Stack(NewDatabase(), "Wood"));
        }
    }
}
