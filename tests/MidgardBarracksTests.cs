/*
 * Tests the companion barracks in a hosted game and through a separate server process. The first
 * test switches on the barracks requirement with room for one companion per barracks. It checks
 * that the horn fails with no barracks, then works once after one is built and fails on a second
 * call. It then checks that the window reports the count and that switching the requirement off
 * lifts the limit. The second test joins a child server as a client and lets a called companion
 * die, then expects the server's barracks window to list it as fallen. Both tests put the config
 * entries back and close the window in finally, so later tests start from the defaults.
 */
using System.Linq;
using Jotunn.Managers;
using MidgardPlus;
using MidgardPlus.Content;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>002 MidgardPlus: the barracks built from the hammer, its room for companions and its window.</summary>
    public partial class MidgardCompanionsTests
    {
        [Fact]
        public void ABarracksFromTheHammerHousesCompanionsAndOpensItsWindowOnUse()
        {
            Player player = StartHost("Warden");
            // One barracks times a room of one leaves space for exactly one companion, so a single
            // call fills it and the next must be refused.
            CompanionBarracks.Needed.Entry.Value = true;
            CompanionBarracks.PerHouse.Entry.Value = 1;
            try
            {
                Engine.Run(2);
                // The piece is looked up by prefab name in the hammer's build table; Single throws
                // if it is missing or listed twice, which fails the test on its own.
                Piece housePiece = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces
                    .m_pieces.Single(p => p.name == CompanionBarracks.PrefabName).GetComponent<Piece>();
                Assert.True(housePiece.m_enabled);

                // No barracks yet: the horn calls nobody.
                Assert.Null(Blow(player));
                // Blow only returns null, so the HUD's list of shown messages is the only proof
                // that the refusal came from the barracks rule and not from something else.
                Assert.Contains(MessageHud.instance.m_shown, m => m.text == "Your barracks have no room for another companion. Build another barracks.");

                player.GetInventory().AddItem(Stack("Wood", 20));
                player.GetInventory().AddItem(Stack("Stone", 10));
                CompanionBarracksPiece house = Build<CompanionBarracksPiece>(player, CompanionBarracks.PrefabName);
                // All twenty wood are gone afterwards, so building the barracks took the full
                // stack added above.
                Assert.Equal(0, player.GetInventory().CountItems("$item_wood"));
                CompanionBehaviour first = Blow(player);
                // This call is the first companion in the one place the barracks gives.
                Assert.NotNull(first);
                // One a barracks: the second call is refused.
                Assert.Null(Blow(player));

                // Use on the barracks opens its window, counting the company against the room.
                Engine.Run(2);
                // The hover check makes sure the E tap lands on the barracks; without it, a
                // missing window would not show whether the wrong object was used.
                Assert.Same(house.gameObject, player.GetHoverObject());
                Input.Tap(KeyCode.E);
                Engine.Run(2);
                // FirstOrDefault yields null when no child of the front GUI carries that name, so
                // the next assert reports a missing window instead of throwing.
                GameObject window = GUIManager.CustomGUIFront.transform.Cast<Transform>().Select(t => t.gameObject).FirstOrDefault(g => g.name == "MidgardPlusBarracks");
                Assert.NotNull(window);
                // The text is polled until it appears; on failure the message joins every text in
                // the window so the actual wording is visible.
                Assert.True(Engine.RunUntil(() => window.GetComponentsInChildren<Text>().Any(t => t.text == "1 of 1 companions, 1 barracks."), 5),
                    string.Join(" | ", window.GetComponentsInChildren<Text>().Select(t => t.text)));
                AdminPanel.CloseBarracks();

                // Without the need, the horn calls again.
                CompanionBarracks.Needed.Entry.Value = false;
                // Frames are run so the changed setting is in effect before the horn is blown
                // again.
                Engine.Run(2);
                Assert.NotNull(Blow(player));
            }
            finally
            {
                // The window is closed again here because an assert may have failed while it was
                // open.
                AdminPanel.CloseBarracks();
                CompanionBarracks.Needed.Entry.Value = false;
                // DefaultValue is typed as object in BepInEx config entries, hence the cast back
                // to int.
                CompanionBarracks.PerHouse.Entry.Value = (int)CompanionBarracks.PerHouse.Entry.DefaultValue;
            }
        }

        [Fact]
        public void ACompanionThatFallsOnAClientIsListedFallenInTheBarracksOfTheServer()
        {
            // The child server gets its own directory whose config switches companions on, so the
            // feature comes from the server side.
            string root = ChildHost.NewRoot("fallen", new string[0], ("midgardplus.cfg", "[0 - Features]\nCompanions = true\n"));
            // A free port keeps the child server from colliding with anything already listening;
            // the using declaration disposes the child when the test ends, even after a failed
            // assert.
            int port = Game.FreePort();
            using ChildHost server = ChildHost.Start("server", root, port);
            try
            {
                // The server's log is searched for its start line; on timeout all its output is
                // put in the failure message.
                Assert.True(server.WaitFor("Started as server", 30), string.Join("\n", server.Lines));
                GameStart.Start(GameStart.Role.Client, port, "Warden");
                // Both must hold before blowing the horn: a local player to blow it and the
                // companions feature seen as on by this client.
                Assert.True(Engine.RunUntil(() => Player.m_localPlayer != null && Plugin.CompanionsEnabled.Value, 20));
                Player player = Player.m_localPlayer;
                CompanionBehaviour companion = Blow(player);
                Assert.NotNull(companion);
                // The companion is this client's: it dies here, and the server hears of it.
                companion.GetComponent<Character>().Damage(new HitData(100000f));
                // A hit of 100000 is far above any creature's health, so one blow kills; five
                // frames give the death time to reach the server.
                Engine.Run(5);

                player.GetInventory().AddItem(Stack("Wood", 20));
                player.GetInventory().AddItem(Stack("Stone", 10));
                // The barracks is built only after the death, so the window has to show a fall
                // that happened before it existed.
                Build<CompanionBarracksPiece>(player, CompanionBarracks.PrefabName);
                Engine.Run(2);
                Input.Tap(KeyCode.E);
                Engine.Run(2);
                GameObject window = GUIManager.CustomGUIFront.transform.Cast<Transform>().Select(t => t.gameObject).FirstOrDefault(g => g.name == "MidgardPlusBarracks");
                Assert.NotNull(window);
                // Only "fell on day" is matched because the day number in the line depends on the
                // world's clock.
                Assert.True(Engine.RunUntil(() => window.GetComponentsInChildren<Text>().Any(t => t.text.Contains("fell on day")), 8),
                    string.Join(" | ", window.GetComponentsInChildren<Text>().Select(t => t.text)));
            }
            finally { AdminPanel.CloseBarracks(); GameStart.Stop(); }
        }
    }
}
