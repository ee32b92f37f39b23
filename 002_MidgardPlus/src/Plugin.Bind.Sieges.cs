using MidgardPlus.Content;

namespace MidgardPlus
{
    public partial class Plugin
    {
        /// <summary>
        /// Binds the settings the sieges, the villages' walls and their spoils read, and the quiver's order: the wealth
        /// a base's siege threat follows, the walls of a walled village, the rarer spoils of a won assault.
        /// </summary>
        private void BindSieges()
        {
            Sieges.Wealth = Bind("0 - Features", "Sieges grow with your wealth", false, "With Upgraded sieges on, a base's siege threat follows the wealth kept in its containers within 30 m: a point for each 100 coins' worth, out of 100. Off, a base draws no threat from its wealth. This is a server setting.");
            Sieges.WealthStrength = Range("0 - Features", "Wealth siege strength", 1f, 0f, 5f, "How many points of siege threat each 100 coins' worth in a base gives. 1 is one point; 0 counts no wealth. This is a server setting.");
            Sieges.WealthCap = Range("0 - Features", "Wealth siege cap", 100, 0, 100, "The most siege threat, out of 100, a base's wealth can give. This is a server setting.");
            LootRarity.Enabled = Bind(SecWorld, "Loot rarity", false, "A won settlement assault also leaves rarer spoils on the ground beside its chest: things of the next loot tier up, one and one more for each two levels of the village, at most four. This is a server setting.");
            VillageLooks.Walls = Bind(SecWorld, "Village walls", false, "With village tiers on, a stronghold stands inside a ring of wooden walls with a gate at its front, the gate its assaults shut. Broken walls are put back once a day when someone comes near. Off, the walls come down. This is a server setting.");
            Quiver.Bar = Own(Config.Bind(SecCombat, "Ammo quiver bar", false, "The ammo switch key steps through your ammo in the quiver's order, the bag's row by row, instead of by name. Your own option; it follows the server while the server controls player options."), false);
        }
    }
}
