/*
 * Binds the plugin's miscellaneous settings, storing each in a static field of the class it
 * belongs to, and registers the map markers' routed RPCs. The settings cover lanterns, ore pins,
 * bulk harvest, creature traits, the furnace, chests, the hammer and stations. World-wide switches
 * and ranges go through the plugin's Bind and Range helpers, player options are bound on Config
 * and wrapped in Own, and keys are bound straight on Config with an empty default. Each value is
 * saved under its section and key strings, so renaming either leaves the old value behind.
 */
using BepInEx.Configuration;
using MidgardPlus.Content;
using UnityEngine;

namespace MidgardPlus
{
    public partial class Plugin
    {
        /// <summary>The key that puts what lies in the labelled chests around you where their labels say.</summary>
        internal static ConfigEntry<KeyboardShortcut> TidyHouseChestsKey;

        /// <summary>
        /// Binds the settings held by the chest, storage, map, label, lantern, ground-tool and
        /// trait classes.
        /// </summary>
        private void BindMisc()
        {
            // The hip lantern entries go under the quality-of-life section and the bright and wisp
            // lanterns under building; HipLight is a share, so 0.5 gives half the hand lantern's
            // light.
            Lanterns.HipLantern = Bind(SecQoL, "Hip lantern", false, "A lantern you wear on your belt, made at the forge from bronze, resin and a surtling core. Its light dims while you crouch. This is a server setting.");
            Lanterns.HipLight = Range(SecQoL, "Hip lantern light", 1f, 0.25f, 3f, "How bright and far the hip lantern shines, as a share of the hand lantern. This is a server setting.");
            Lanterns.BrightLanterns = Bind(SecBuild, "Bright and wisp lanterns", false, "Bright lanterns on a pole or a wall, and wisp lanterns that also push back the mist, built with the hammer at the forge. This is a server setting.");
            Lanterns.BrightReach = Range(SecBuild, "Bright lantern reach", 3f, 1f, 6f, "How many times the dvergr lantern's reach the bright lanterns light. This is a server setting.");
            Lanterns.WispRadius = Range(SecBuild, "Wisp radius", 1f, 1f, 4f, "How many times wider every wisp clears the mist, a quarter more once the Queen is dead. 1 is the game's own. This is a server setting.");

            // Player options are bound on Config and passed through Own with the same default
            // repeated, here false and 40f, so changing a default means changing it in both
            // places.
            OrePins.Enabled = Own(Config.Bind(SecQoL, "Mark ore on your map", false, "Pins each ore rock the wishbone has found on your map, named after its ore. Your own option; it follows the server while the server controls player options."), false);
            OrePins.Reach = Own(Config.Bind(SecQoL, "Ore mark range", 40f, new ConfigDescription("How far round you, in metres, found ore rocks get a pin. Your own option; it follows the server while the server controls player options.", new AcceptableValueRange<float>(5f, 200f))), 40f);
            OrePins.Labels = Own(Config.Bind(SecQoL, "Your own ore names", "", "Your own names for ores on the pins, like CopperOre=Copper, TinOre=Tin. Empty uses the game's names. Your own option; it follows the server while the server controls player options."), "");

            // The wishbone supplies the ore rocks that the map pins above mark; Ore mark range and
            // Wishbone reach are separate values, 40 and 50 metres by default.
            WishboneFinder.Finds = Bind(SecWorld, "Wishbone finds", false, "The wishbone, while you wear it, also finds the ore rocks round you, for Mark ore on your map. This is a server setting.");
            WishboneFinder.Reach = Range(SecWorld, "Wishbone reach", 50f, 10f, 200f, "How far round you, in metres, the wishbone finds ore rocks. This is a server setting.");

            Harvest.Bulk = Bind(SecCraft, "Bulk harvest", false, "The alternate use key on a ripe plant or a beehive picks every other ripe one round it too. This is a server setting.");
            Harvest.Radius = Range(SecCraft, "Bulk harvest reach", 5f, 1f, 20f, "How far round the plant you pick, in metres, bulk harvest reaches, before the farming bonus. This is a server setting.");
            // The default and the allowed values share the Harvest.SameKind and Harvest.Everything
            // constants, so the default always stays one of the two listed choices.
            Harvest.Picks = Own(Config.Bind(SecCraft, "Bulk harvest picks", Harvest.SameKind, new ConfigDescription("What bulk harvest picks: Same kind as the plant you hit, or Everything ripe. Your own option; it follows the server while the server controls player options.", new AcceptableValueList<string>(Harvest.SameKind, Harvest.Everything))), Harvest.SameKind);
            Harvest.Replant = Bind(SecCraft, "Replant", false, "Picking a plant that does not grow back sows its sapling on the same spot, paid from your bag. This is a server setting.");
            // KeyCode.None leaves the key unset by default, as with every key this method binds on
            // Config.
            Harvest.ReplantKey = Config.Bind(SecCraft, "Replant key", new KeyboardShortcut(KeyCode.None), "Replant key. Pauses and resumes replanting. Empty turns the key off.");

            // The trait chance is a count in a hundred, so the default of 10 gives about one
            // creature in ten a trait.
            Affixes.Enabled = Bind(SecCombat, "Creature traits", false, "Creatures may be born hardy, shielded, enraged or reflective, shown before their name. This is a server setting.");
            Affixes.Chance = Range(SecCombat, "Creature trait chance", 10, 0, 100, "How many creatures in a hundred get a trait. This is a server setting.");
            Affixes.Strength = Range(SecCombat, "Creature trait strength", 1f, 0.25f, 3f, "How strong every trait is. This is a server setting.");
            Affixes.BetterLoot = Bind(SecCombat, "Creature traits drop more", false, "A creature with a trait drops more loot. This is a server setting.");
            // The four weights start equal at 25 and, by their descriptions, are weighed against
            // each other, so by default no trait is favoured over another.
            Affixes.ShieldedWeight = Range(SecCombat, "Shielded weight", 25, 0, 100, "How often a trait is shielded, weighed against the others. This is a server setting.");
            Affixes.HardyWeight = Range(SecCombat, "Hardy weight", 25, 0, 100, "How often a trait is hardy, weighed against the others. This is a server setting.");
            Affixes.EnragedWeight = Range(SecCombat, "Enraged weight", 25, 0, 100, "How often a trait is enraged, weighed against the others. This is a server setting.");
            Affixes.ReflectiveWeight = Range(SecCombat, "Reflective weight", 25, 0, 100, "How often a trait is reflective, weighed against the others. This is a server setting.");

            OneFurnace.Enabled = Bind(SecCraft, "One furnace", false, "The blast furnace also smelts what the smelter takes, so one building does both. This is a server setting.");
            // The value is kept between 0.01 and 10, so the blast furnace can run at a hundredth
            // of the smelter speed or up to ten times faster.
            OneFurnace.BlastFurnaceSpeed = Range(SecCraft, "Blast furnace speed", 1f, 0.01f, 10f, "The blast furnace's own speed, on top of the smelter speed multiplier: 1 keeps the two the same, 1.25 runs a quarter faster. This is a server setting.");

            // Filed under the literal 0 - Features section rather than a section constant, like
            // the container entries below under 8 - Containers.
            Features.ReinforcedChest = Bind("0 - Features", "Reinforced chest", false, "A bigger chest, eight by four, built with the hammer at a workbench from fine wood and iron. This is a server setting.");
            Features.ResetGround = Bind(SecBuild, "Reset ground on the hoe", false, "A hoe piece that puts the ground back the way the world made it and clears the paint where you use it. This is a server setting.");

            // Each container feature pairs an on switch bound through Bind with a key bound on
            // Config; the key descriptions say a key works only while its switch is on.
            ChestNames.Enabled = Bind("8 - Containers", "Chest names", false, "Name a chest with a key; storage routes send items to it by its name as they do to a sign. This is a server setting.");
            ChestNames.Key = Config.Bind("8 - Containers", "Chest name key", new KeyboardShortcut(KeyCode.None), "Press it while you look at a chest someone built, and that you may open, to give it a name of up to 32 letters. Only works when Chest names is on. Empty turns the key off.");
            TidyHouseChestsKey = Config.Bind("8 - Containers", "Tidy house chests key", new KeyboardShortcut(KeyCode.None), "Tidy house chests key. With House chests on, puts what lies in the labelled chests within the quick-stack range into the chests their labels call for. Empty turns the key off.");
            ChestLock.Enabled = Bind("8 - Containers", "Chest lock", false, "Lock a chest you built with a key, so machines leave it alone. This is a server setting.");
            ChestLock.Key = Config.Bind("8 - Containers", "Chest lock key", new KeyboardShortcut(KeyCode.None), "Press it while you look at a chest you built to lock it, or to open it again. Only works when Chest lock is on. Empty turns the key off.");
            ChestFill.FillFromTop = Bind("8 - Containers", "Chests fill from the top", false, "New items land in a chest's top row first. This is a server setting.");

            HammerCopy.Enabled = Bind(SecBuild, "Hammer copy", false, "A key over a placed piece picks the same piece and turn in your hammer. This is a server setting.");
            HammerCopy.Key = Config.Bind(SecBuild, "Hammer copy key", new KeyboardShortcut(KeyCode.None), "Press it while building, looking at a placed piece, to pick the same piece, turned the same way, in your hammer. Only works when Hammer copy is on. Empty turns the key off.");
            MapPinNames.Enabled = Own(Config.Bind(SecQoL, "Map pin names switch", false, "A switch on the large map that hides and shows pin names. Your own option; it follows the server while the server controls player options."), false);

            // The station entries are stored as plain text with empty defaults, in the name:number
            // form their descriptions show, and no range check applies when they are bound.
            StationRules.Ranges = Bind(SecCraft, "Station chest range", "", "How far each kind of station reaches for chests, like kiln:15, smelter:20. Empty keeps one range for all. This is a server setting.");
            StationRules.Keeps = Bind(SecCraft, "Station keeps in chests", "", "How many of an item stations leave in the chests, like Wood:50, Coal:20. This is a server setting.");
            StationQueue.Queues = Bind(SecCraft, "Station queues", false, "A key on a smelter, kiln or other station opens its queue: what it takes in, in what order and how much. This is a server setting.");
            StationQueue.Key = Config.Bind(SecCraft, "Station queue key", new KeyboardShortcut(KeyCode.None), "Station queue key. Opens the queue of the station you look at. Empty turns the key off.");
            StationRules.MostMade = Bind(SecCraft, "Station max production", "", "The most each kind of station makes, like kiln:100. 0 or empty is no cap. This is a server setting.");
        }

        /// <summary>The map markers' ask and answer, on each new session's routed RPCs.</summary>
        private static void RegisterMiscRpcs()
        {
            // ZRoutedRpc.instance belongs to the running session, so this must run once a session
            // exists. Both names are registered so a peer can take a marker request and also
            // receive its result, each carried as a ZPackage.
            ZRoutedRpc.instance.Register<ZPackage>(MapMarkers.RequestRpc, MapMarkers.OnRequest);
            ZRoutedRpc.instance.Register<ZPackage>(MapMarkers.ResultRpc, MapMarkers.OnResult);
        }
    }
}
