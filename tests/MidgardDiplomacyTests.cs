using System.Linq;
using MidgardPlus.Content;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>002 MidgardPlus: the factions tab with the NPC factions on, and the diplomacy window it opens.</summary>
    public partial class MidgardAdminTests
    {
        [Fact]
        public void FactionsTabWithAllFactionsOnOpensDiplomacyWhereATributeRaisesTheStanding()
        {
            Set(Factions.Enabled, true);
            Set(FactionBook.More, true);
            Set(Diplomacy.Enabled, true);
            Host("Envoy");
            try
            {
                OpenPanel();
                Click("Server");
                Click("Factions");
                // All five cards, the three later factions coloured from the diplomacy window's colours.
                foreach (string name in new[] { "the Hearthguard", "the Ashen Host", "the Ulfhednar", "the Saekonungar", "the fifth faction" })
                    Assert.Contains(name, Texts());
                Click("Open diplomacy");
                Assert.Null(Panel);
                GameObject window = Window("MidgardPlusDiplomacy");
                Assert.NotNull(window);
                Engine.Run(2);
                Assert.Equal(5, Texts(window).Count(t => t.StartsWith("Standing 0")));

                // A tribute of 100 coins is taken from the bag and raises the standing by 5; two a day.
                Player.m_localPlayer.GetInventory().AddItem("Coins", 300, 1, 0, 0L, "");
                Click("Tribute, 100 coins (2 left today)", window);
                Engine.Run(2);
                Assert.Contains("Standing 5\nNo treaty", Texts(window));
                Assert.Equal(200, Player.m_localPlayer.GetInventory().CountItems("$item_coins"));
                Click("Tribute, 100 coins (1 left today)", window);
                Engine.Run(2);
                Assert.NotNull(Find("Tribute, 100 coins (0 left today)", window));

                // Standing 10 is enough for trade: the card shows the agreement.
                Click("Offer trade", window);
                Engine.Run(2);
                Assert.Contains(Texts(window), t => t.StartsWith("Standing 10\nTrade agreement until day"));
            }
            finally
            {
                AdminPanel.CloseDiplomacy();
                AdminPanel.Close();
                Leave();
                Set(Factions.Enabled, false);
                Set(FactionBook.More, false);
                Set(Diplomacy.Enabled, false);
            }
        }
    }
}
