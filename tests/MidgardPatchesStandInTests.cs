// 002 MidgardPlus's crafting from nearby chests for a recipe that needs only one of its ingredients, which the
// stand-in's crafting picks as the game does; run from the plugin's start.
using System.Linq;
using MidgardPlus;
using UnityEngine;
using Xunit;

namespace Tests
{
    public partial class MidgardPatchesTests
    {
        [Fact]
        public void AOneOfRecipeTakesTheIngredientANearbyChestHoldsAndMakesItsExtra()
        {
            Player player = StartHost("Chooser");
            Container chest = BuiltChest(player, new Vector3(3f, 0f, 0f), "Stone", 10);
            Recipe recipe = AtWorkbench(player, "Wood", "Stone");
            recipe.m_requireOnlyOneIngredient = true;
            recipe.m_resources = new[]
            {
                new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Resin").GetComponent<ItemDrop>(), m_amount = 3 },
                new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>(), m_amount = 2, m_extraAmountOnlyOneIngredient = 1 },
            };
            With(Plugin.CraftFromNearbyChests, true, () =>
            {
                InventoryGui.instance.OnCraftPressed();
                Engine.RunSeconds(3f);
                // Neither carried: the stone in the chest is the one, two of it, and it makes one more wood.
                Assert.Equal((0, 8), (player.GetInventory().CountItems("$item_stone"), chest.GetInventory().CountItems("$item_stone")));
                Assert.Equal(2, player.GetInventory().CountItems("$item_wood"));
                Assert.Contains(game.Logs, l => l == "MidgardPlus: Took 2 $item_stone from chests nearby.");
            });
            InventoryGui.instance.Hide();
            // The chests found near a spot are kept for half a second: the next test finds its own.
            Engine.RunSeconds(1f);
            Stop();
        }
    }
}
