// Stand-in for the game's Player learning what it can build and craft: an enabled recipe or build piece is
// learned once the player knows every material it needs (its name goes into the known recipes), and the
// build tool's menu is refilled from what is known.
using System.Linq;
using UnityEngine;

public partial class Player
{
    private void UpdateKnownRecipesList()
    {
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            if (recipe != null && recipe.m_enabled && recipe.m_item != null
                && recipe.m_resources.All(r => r.m_resItem == null || IsKnownMaterial(r.m_resItem.m_itemData.m_shared.m_name)))
                m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
        foreach (PieceTable table in m_inventory.GetAllItems().Select(i => i.m_shared.m_buildPieces).Where(t => t != null).Distinct())
            foreach (GameObject go in table.m_pieces)
            {
                Piece piece = go != null ? go.GetComponent<Piece>() : null;
                if (piece != null && piece.m_enabled && HaveRequirements(piece, RequirementMode.IsKnown)) m_knownRecipes.Add(piece.m_name);
            }
    }

    private void UpdateAvailablePiecesList() => m_buildPieces?.UpdateAvailable(m_knownRecipes, this, false, NoCostCheat());
}
