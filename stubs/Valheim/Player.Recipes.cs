// Stand-in for the game's Player known recipes: the names of the recipes and pieces the player has learned.
using System.Collections.Generic;

public partial class Player
{
    private HashSet<string> m_knownRecipes = new HashSet<string>();
}
