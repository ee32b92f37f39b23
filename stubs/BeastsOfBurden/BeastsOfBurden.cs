// Stand-in for the Beasts of Burden mod (riding tames and hitching carts to them), as 002_MidgardPlus reaches it: by
// its plugin GUID and name among the loaded plugins. 002 reads nothing else of it, so the plugin holds nothing more.
using BepInEx;

namespace BeastsOfBurden
{
    [BepInPlugin("beastsofburden", "BeastsOfBurden", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
    }
}
