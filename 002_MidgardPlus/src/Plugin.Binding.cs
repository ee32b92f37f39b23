/*
 * Binds the plugin's settings for the collectors, skills, hearth and build-guard packs, and holds
 * the helpers that those bindings go through. Bind, Choice and Range each create a BepInEx entry
 * with Config.Bind, work out a vanilla value with VanillaOf, and pass both to ConfigSync.Register.
 * The Synced result they return is stored on a static field of a content or patch class. Own
 * registers an entry that is already bound as a player option and does not create one. Two hearth
 * entries skip ConfigSync and stay plain local entries, and MoveEnchantKeysOffTransfer rewrites
 * two stored key bindings that still sit on Left Ctrl or Left Alt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace MidgardPlus;

public partial class Plugin
{
    /// <summary>
    /// Fills the static setting fields of the collector and hidden-piece classes. No vanilla
    /// argument is passed anywhere here, so each bool gets false as its vanilla value and each
    /// number or string gets its own default.
    /// </summary>
    private void BindPackCollectors()
    {
        Content.Collectors.TarOn = Bind(SecCraft, "Tar collector", false, "The Tar collector in the hammer, in the crafting tab, for 10 wood and 2 iron at a forge. Build it within 10 metres of a tar pit in the Plains and it slowly fills with tar by itself, even while nobody is near. Press E on it to take what it holds. It stops if the tar pit is gone. Off takes it out of the build menu, and ones already built stop collecting. This is a server setting.");
        Content.Collectors.FeatherOn = Bind(SecCraft, "Feather collector", false, "The Feather collector in the hammer, in the crafting tab, for 6 wood and 2 feathers at a workbench. Build it on a living tree in the Meadows, the Black Forest or the Plains and birds slowly leave feathers in it, even while nobody is near. Nothing comes while it rains, and if the tree is cut down it stops. With Seasons on, birds bring more in spring and fewer in autumn and winter. Press E on it to take what it holds. Off takes it out of the build menu, and ones already built stop collecting. This is a server setting.");
        Content.Collectors.GuckOn = Bind(SecCraft, "Guck collector", false, "The Guck collector in the hammer, in the crafting tab, for 4 ancient bark and 1 iron at a forge. Build it in the Swamp within 12 metres of a guck sack hanging on a tree and it slowly drips full of guck, even while nobody is near. Burst the sack and it stops. Press E on it to take what it holds. Off takes it out of the build menu, and ones already built stop collecting. This is a server setting.");
        // Range limits the minutes to 0.5 through 1440, and BepInEx's AcceptableValueRange clamps
        // a value written outside that band, so 2000 in the file reads as 1440. The vanilla value
        // is the 30 default.
        Content.Collectors.TarMinutes = Range(SecCraft, "Tar collector minutes", 30f, 0.5f, 1440f, "How many minutes of game time the Tar collector takes to gather one tar. This is a server setting.");
        Content.Collectors.FeatherMinutes = Range(SecCraft, "Feather collector minutes", 20f, 0.5f, 1440f, "How many minutes of game time the Feather collector takes to gather one feather, before the season changes it. This is a server setting.");
        Content.Collectors.GuckMinutes = Range(SecCraft, "Guck collector minutes", 30f, 0.5f, 1440f, "How many minutes of game time the Guck collector takes to gather one guck. This is a server setting.");
        // All three literals are int, so T is int and the capacity stays a whole number between 1
        // and 100.
        Content.Collectors.Capacity = Range(SecCraft, "Collector capacity", 10, 1, 100, "How much a Tar, Feather or Guck collector holds before it is full and waits for you to empty it. This is a server setting.");
        Content.Collectors.FillChests = Bind(SecCraft, "Collectors fill a chest beside them", false, "A Tar, Feather or Guck collector puts what it gathers straight into a chest within 2.5 metres of it, as long as nobody has that chest open and it has room. Only when every chest beside it is full does the collector fill up and wait. Private chests are left alone. This is a server setting.");
        Content.HiddenPieces.MoreOn = Bind(SecBuild, "More hidden game pieces", false, "About forty more of the game's own pieces that you normally only find out in the world, now in the hammer: Dvergr tables, chairs, stools, beds, shelves, banners, curtains, lanterns, poles, beams and stake walls at the black forge, Fuling roofs, fences, poles, stairs, walls, banners and beds at the workbench, a wooden ledge, more black marble, and Ashlands stone walls, floors and stairs at the stonecutter. Pieces the game already lets you build are never touched. Taking one down with the hammer gives back what it cost. Off takes them out of the build menu. Pieces already built stay standing. This is a server setting.");
        // The default is an empty string, and with no vanilla given, VanillaOf returns that same
        // empty string as the vanilla value.
        Content.HiddenPieces.PieceList = Bind(SecBuild, "Extra piece list", "", "Your own changes to the extra pieces, for Dvergr and marble pieces and More hidden game pieces. Split entries with ; and write each as the prefab name, a colon, then the cost, like goblin_fence: Wood 4, BoneFragments 2 at piece_workbench. The station after at is optional and is the workbench if left out. A prefab that is not on either list is added too, if it is a real building piece that drops no loot. Write off instead of a cost to take a piece out, like goblin_totempole: off. Empty keeps the lists as they are. This is a server setting.");
        Content.HiddenPieces.NeedFinding = Bind(SecBuild, "Hidden game pieces need finding first", false, "The extra pieces from Dvergr and marble pieces and More hidden game pieces only show in your hammer once you have stood within 30 metres of one out in the world, so a Fuling roof unlocks at a Fuling village and a Dvergr lantern in the Mistlands. Each character remembers what it has found. Off shows them all as soon as you have the materials. This is a server setting.");
    }

    /// <summary>
    /// Binds the training yard, spearfishing and ground-effect settings. The skill cap's vanilla
    /// value is its default of 0, and the XP multiplier's vanilla value is 1, the bottom of its 1
    /// to 5 range.
    /// </summary>
    private void BindPackSkills()
    {
        Content.TrainingYard.SkillCap = Range(SecCombat, "Training yard skill cap", 0, 0, 100, "Turns the training dummy and the archery target into a real training yard, up to this skill level. Hits on them teach faster, a counter above the dummy shows your damage per second, and you get a summary when you stop. Past the cap they teach nothing, and they teach nothing while you stand idle, so no farming them overnight. Swing after swing wears you out and teaches less, so rest now and then. Blocking the dummy teaches blocking, and warrior companions spar with it, up to the same share of their top level. 0 is off. This is a server setting.");
        Content.TrainingYard.XpMultiplier = Range(SecCombat, "Training yard XP multiplier", 1f, 1f, 5f, "How much faster skills rise at the training yard while it is on. 1 is the normal pace, 3 is three times as fast. Needs Training yard skill cap. This is a server setting.");
        Content.Spearfishing.Enabled = Bind(SecWorld, "Spearfishing", false, "Throw a spear or a harpoon, or shoot an arrow or a bolt, at a fish in the water to catch it. The fish goes into your bag, or lands at your feet when the bag is full. A catch raises your Fishing skill and the skill of the weapon. The higher your Fishing, the wider your strike and the surer your catch, and bigger fish slip away more often. This is a server setting.");
        // A float range from 0 to 3 with a default of 0, so the default and the vanilla value are
        // both 0.
        Content.GroundEffects.Strength = Range(SecPlayer, "Ground effects", 0f, 0f, 3f, "The ground under your feet changes how you move. Paved roads and dirt paths are fast, easy on stamina and let you carry more, and carts roll lighter on them. Stone and wood floors are a little quicker. Snow, deep snow and swamp mud slow you, cut your jump and tire you, and ash wears you down. Fields you have tilled are soft going. Rain turns dirt and fields to mud, and with Seasons change the weather on, winter grass counts as snow. 1 gives modest effects, 2 twice as strong. 0 is off. Path speed multiplier still sets the speed on paved road when it is above 1. This is a server setting.");
    }

    /// <summary>
    /// Binds the hearth pack. Unlike the other pack methods, it mixes synced entries with two plain
    /// local ones and ends by calling TrophyDisplays.Init.
    /// </summary>
    private void BindPackHearth()
    {
        Content.HearthSave.Smooth = Bind(SecWorld, "Smooth world saves", false, "Makes the hitch when the world saves shorter on big worlds. The game only writes the parts of the world that changed since the last save, but it still copies the extra data of every object in the world before it starts. On, only the objects that are about to be written are copied, so the file on disk is exactly the same and the game is held still for less time. Pairs well with a lower World save interval minutes. Turn on Detailed log to see how long each save held the game. Only the host or server saves, so this is a server setting.");
        Content.HearthFires.AnyWood = Bind(SecCraft, "Fires burn any wood", false, "Fires that take wood also take fine wood, core wood, elder bark, yggdrasil wood, blackwood and coal from your hotbar, and the better wood lasts longer: two pieces of fuel for fine wood, core wood, elder bark and coal, three for yggdrasil wood and blackwood. Pressing use still only adds plain wood, so you never burn good wood by accident. Off, fires take plain wood only, as the game does. This is a server setting.");
        Content.HearthFires.NeedLighting = Bind(SecCraft, "Fires need lighting", false, "A fire you build, or one that has burnt out, stays cold until you light it, even with wood in it. Put fuel in, then press use with a torch in your hand, with another fire burning close by, or with a flint in your bag, which it uses up. Builder companions light the fires they feed. Fires in the Ashlands light themselves. Only fires players built are touched, and fires you can switch on and off work as always. Off, fuel burns the moment it goes in, as the game does. This is a server setting.");
        Content.HearthFires.RefillCandles = Bind(SecCraft, "Refill candles", false, "Candles you built take fuel again after they burn down, the same as a torch, so you no longer have to break and rebuild them. With Stations use nearby chests on for fires, they fill from your chests too. Off, a burnt out candle stays out, as the game does. This is a server setting.");
        // Bound straight through Config.Bind, not ConfigSync.Register, so this is a local
        // ConfigEntry with no vanilla value. AcceptableValueList limits it to the four listed
        // strings.
        Content.HearthSnow.Snow = Config.Bind(SecQoL, "Lighter graphics snow", "Preset", new ConfigDescription("How many flakes a snowstorm draws, for machines that slow down in the mountains. Preset follows Lighter graphics and only thins the snow on Low end. Keep leaves snowstorms as the game has them. Less draws half the flakes. Least draws a fifth. The storm, the cold and what you can see through it do not change, only how many flakes are drawn on your screen. It is yours alone: it is never sent to anyone and no server can set it.", new AcceptableValueList<string>("Preset", "Keep", "Less", "Least")));
        Content.HearthStands.Swap = Bind(SecBuild, "Swap gear with stands", false, "Point at an armour stand and press Stand swap key to trade the helmet, chest, legs and cape you wear for what the stand holds, all in one go, and wear what you took. Point at an item stand or weapon rack to trade what is in your hand for the weapon, shield, tool or torch on it. An empty stand takes your gear and a stand with gear fills empty hands. Nothing is ever lost: if your bag has no room the swap does not start, and if something still does not fit it lands at your feet. Rarity, enchantments and quality stay on every piece. With Item stands take any item on, racks hold any hand item. Stands inside a ward follow the ward. This is a server setting.");
        // Also a plain local entry rather than a Synced one. The default shortcut is T with no
        // modifiers.
        Content.HearthStands.SwapKey = Config.Bind(SecBuild, "Stand swap key", new KeyboardShortcut(KeyCode.T), "Press it while you point at an armour stand, item stand or weapon rack to swap your gear with it. Only works when Swap gear with stands is on. Empty turns the key off.");
        Content.TrophyDisplays.Enabled = Bind(SecBuild, "Trophy displays", false, "Three trophy pieces in the hammer, in the furniture tab, built at a workbench: a Trophy plaque for a wall (6 wood, 2 bronze nails), a Trophy pedestal of stone with a glowing rune band (12 stone, 4 iron nails, 1 surtling core) and a Trophy rack, a long wall shelf that holds four trophies (10 fine wood, 4 bronze nails). They take trophies and nothing else, like an item stand. A nameplate on each shows the creature's name, who put the trophy up and on which day. Forsaken powers from trophies on item stands works with them too. Off takes them out of the build menu, and ones already built keep working. This is a server setting.");
        // Placed after the TrophyDisplays.Enabled assignment, so that field already holds its
        // entry when Init runs.
        Content.TrophyDisplays.Init();
    }

    /// <summary>
    /// Binds the build guard, material support, fires-on-wood, hearth floor and joined-repair
    /// settings, all through ConfigSync with their vanilla values worked out by VanillaOf.
    /// </summary>
    private void BindPackBuildGuard()
    {
        // Choice restricts the value to the five options. VanillaOf finds "Off" in the list, so
        // "Off" is the vanilla value here as well as the default.
        Content.BuildGuard.Pieces = Choice(SecBuild, "Protect built pieces from", "Off", new[] { "Off", "Creatures", "Players", "Creatures and players", "Everything" }, "Which hits the pieces players built shrug off. Off is the game's own way. Creatures: monsters and animals cannot hurt your walls, raids included, while players still can. Players: no player can break a built piece with a weapon, a tool or magic, you included, while monsters still can. Creatures and players: neither can. Everything: nothing hurts a built piece at all, fire, falling trees, lightning and the Ashlands included. Taking a piece down with the hammer always works. Wear is not a hit, so rain, water and missing support still go the way Buildings decay in the rain, Wood in water stays sound and Ignore structural stability say. It goes further than Monster damage in wards, which only softens monsters inside a ward. Boats and carts have their own settings. This is a server setting.");
        Content.BuildGuard.BoatsUnhurt = Bind(SecBuild, "Boats take no damage", false, "Boats players built take no damage from anything: monsters, players, rocks, the sea floor, waves, capsizing and the boiling Ashlands sea. Off is the game's own way. This is a server setting.");
        Content.BuildGuard.BoatsWaterproof = Bind(SecBuild, "Boats take no water damage", false, "Boats no longer take a knock each time they slam down hard on the water in rough seas, and never wear down from being wet. Rocks, the sea floor, monsters, capsizing and the Ashlands sea still hurt them the game's way, and Boats take no damage stops those too. Off is the game's own way. This is a server setting.");
        Content.BuildGuard.CartsUnhurt = Bind(SecBuild, "Carts take no damage", false, "Carts players built take no damage from anything: monsters, players, rocks, falls and bumps. Off is the game's own way. This is a server setting.");
        Content.BuildGuard.CartsWaterproof = Bind(SecBuild, "Carts take no water damage", false, "A cart standing in water, floating or sunk, takes no knocks from the river bed or the shore and never wears down from being wet. Out of the water it bumps and breaks the game's way, and monsters and players can still hurt it anywhere; Carts take no damage stops those too. Off is the game's own way. This is a server setting.");
        // A free-text setting with an empty default, so its vanilla value is the empty string as
        // well.
        Content.MaterialSupport.Strength = Bind(SecBuild, "Support strength by material", "", "How much weight each material carries where it stands on firm ground, one material at a time. Write material:number split with commas, like stone:2, wood:1.5. The materials are wood, corewood, stone, iron, marble, grausten, ancient, ice and timber. 2 is twice as strong, so a tower of it stands taller and heavier pieces can rest on it, and 0.5 is half. Numbers run from 0.25 to 5. Empty changes nothing. It works on top of Structural support multiplier, and Ignore structural stability still switches support off entirely. This is a server setting.");
        Content.MaterialSupport.Reach = Bind(SecBuild, "Support reach by material", "", "How far each material carries weight before it needs something under it, one material at a time, on top of Structural support multiplier. Write material:number split with commas, like wood:1.5, iron:2. The materials are wood, corewood, stone, iron, marble, grausten, ancient, ice and timber. 1.5 lets that material reach half as far again and 0.5 half as far. Numbers run from 0.25 to 5. Empty changes nothing. This is a server setting.");
        Content.BuildGuard.FiresOnWood = Bind(SecBuild, "Fires on wooden floors", false, "The campfire and the bonfire can be built on wooden floors and other wooden pieces, which the game refuses. Only where they may stand changes: Fire needs open space above and Smoke size still decide whether a fire under a roof keeps burning. Off is the game's own way. This is a server setting.");
        Content.HearthFloor.Enabled = Bind(SecBuild, "Raised hearth floor", false, "Adds a raised hearth floor to the hammer, in the furniture tab: a 2 by 2 bed of stone half a metre high for 10 stone and 2 wood at a workbench. Lay it on a wooden floor and a campfire, bonfire or hearth can stand on it, even with Fires on wooden floors off, so a longhouse gets its fire pit without a stonecutter. It counts as stone for fires but bears its weight like wood, so it stays up on a wooden floor where plain stone would crack. Off takes it out of the build menu; ones already built stay. This is a server setting.");
        // Unlike the other settings in this method, this one is stored on a patch class rather
        // than a content class.
        Patches.AreaRepairPatches.RepairJoined = Bind(SecBuild, "Repair connected pieces", false, "One press of repair with the hammer also mends every damaged piece joined to the one you repair, walking from piece to touching piece through the whole building, up to 2000 pieces walked and 200 mended a press. Each piece costs the same stamina, eitr and hammer wear as repairing it on its own, needs the workbench or forge it was built at in range, and is never touched inside somebody else's ward. The sweep stops when you run out of stamina. It works alongside Area repair radius, and one press does both. Off is the game's own way, one piece per press. This is a server setting.");
    }

    /// <summary>
    /// Moves the enchant reroll and raise keys off bindings on Left Ctrl or Left Alt, but only when
    /// a binding has one exact shape. Any other binding the user chose is left as it is. Both
    /// entries must already be bound for anything to happen.
    /// </summary>
    private static void MoveEnchantKeysOffTransfer()
    {
        // If either entry is still null, the keys have not been bound yet, so nothing is read or
        // written.
        if (EnchantRerollKey == null || EnchantRaiseKey == null)
        {
            return;
        }
        KeyboardShortcut reroll = EnchantRerollKey.Value;
        // Only a bare key counts, with a modifier list that is non-null and empty. Left Ctrl with
        // any modifier added is left alone.
        if (reroll.Modifiers != null && !reroll.Modifiers.Any())
        {
            // For example, a reroll key of plain LeftControl becomes R, while plain RightControl
            // or LeftShift stays as it is.
            if (reroll.MainKey == KeyCode.LeftControl || reroll.MainKey == KeyCode.LeftAlt)
            {
                string was = reroll.MainKey == KeyCode.LeftControl ? "Left Ctrl, the game's own Transfer shortcut" : "Left Alt, which is also the Favourite item key";
                // Assigning Value goes through the BepInEx entry and replaces the stored binding.
                // The log line that follows tells the user what moved.
                EnchantRerollKey.Value = new KeyboardShortcut(KeyCode.R);
                Log.LogInfo("The enchant reroll key was still " + was + ", so it has been moved to R. Set it back in the launcher if you want it where it was.");
            }
        }
        KeyboardShortcut raise = EnchantRaiseKey.Value;
        // The binding needs exactly one modifier, and that modifier must be LeftShift. So
        // LeftControl with LeftShift qualifies, but LeftControl with both LeftShift and LeftAlt
        // does not.
        if (raise.Modifiers != null && raise.Modifiers.Count() == 1 && raise.Modifiers.First() == KeyCode.LeftShift)
        {
            if (raise.MainKey == KeyCode.LeftControl || raise.MainKey == KeyCode.LeftAlt)
            {
                string was = raise.MainKey == KeyCode.LeftControl ? "Left Ctrl and Left Shift, which the game uses for Transfer and Split stack" : "Left Alt and Left Shift, which sat on top of the Favourite item key";
                // The replacement keeps Left Shift as its modifier and only trades the main key
                // for R.
                EnchantRaiseKey.Value = new KeyboardShortcut(KeyCode.R, KeyCode.LeftShift);
                Log.LogInfo("The enchant raise key was still " + was + ", so it has been moved to R and Left Shift.");
            }
        }
    }

    /// <summary>
    /// Static, so it needs no plugin instance. The caller supplies the vanilla value directly,
    /// because nothing here works one out.
    /// </summary>
    private static PlayerOption<T> Own<T>(ConfigEntry<T> entry, T vanilla)
    {
        return ConfigSync.RegisterOption(entry, vanilla);
    }

    /// <summary>
    /// A generic wrapper for settings with no range or option list. The optional vanilla argument
    /// becomes the vanilla value passed to ConfigSync.Register. If it is left null, VanillaOf picks
    /// the vanilla value from the type and the default.
    /// </summary>
    private Synced<T> Bind<T>(string section, string key, T defaultValue, string description, object vanilla = null)
    {
        return ConfigSync.Register(Config.Bind(section, key, defaultValue, description), VanillaOf(defaultValue, vanilla, null));
    }

    /// <summary>
    /// Binds a string setting that may only take one of the given options. It picks the vanilla
    /// value from that same list unless one is passed.
    /// </summary>
    private Synced<string> Choice(string section, string key, string defaultValue, string[] options, string description, object vanilla = null)
    {
        ConfigEntry<string> entry = Config.Bind(section, key, defaultValue, new ConfigDescription(description, new AcceptableValueList<string>(options)));
        return ConfigSync.Register(entry, VanillaOf(defaultValue, vanilla, options));
    }

    /// <summary>
    /// Binds a bounded setting. T must be IComparable because AcceptableValueRange compares the
    /// value against min and max.
    /// </summary>
    private Synced<T> Range<T>(string section, string key, T defaultValue, T min, T max, string description, object vanilla = null) where T : IComparable
    {
        ConfigEntry<T> entry = Config.Bind(section, key, defaultValue, new ConfigDescription(description, new AcceptableValueRange<T>(min, max)));
        return ConfigSync.Register(entry, VanillaOf(defaultValue, vanilla, null));
    }

    /// <summary>
    /// Chooses the vanilla value in this order: an explicit vanilla argument, then false for any
    /// bool, then Off, Vanilla or the first entry for an option list, and otherwise the default
    /// itself.
    /// </summary>
    private static T VanillaOf<T>(T defaultValue, object vanilla, string[] options)
    {
        if (vanilla != null)
        {
            // Converts with the invariant culture, so an int vanilla fits a float entry and a
            // string such as "1.5" parses the same on every machine. A value that cannot be
            // converted makes Convert.ChangeType throw.
            return (T)Convert.ChangeType(vanilla, typeof(T), CultureInfo.InvariantCulture);
        }
        // A bool entry with no explicit vanilla is reported as false even when its default is
        // true.
        if (typeof(T) == typeof(bool))
        {
            return (T)(object)false;
        }
        if (options != null && options.Length != 0)
        {
            // For example, options of Off and Creatures give "Off", options of Vanilla and Fast
            // give "Vanilla", and options of Low and High give "Low".
            string off = options.FirstOrDefault(o => o == "Off");
            if (off == null)
            {
                off = options.FirstOrDefault(o => o == "Vanilla") ?? options[0];
            }
            return (T)(object)off;
        }
        // Reached for numbers and strings with no option list, so the vanilla value equals the
        // default, for example 30 for the Tar collector minutes.
        return defaultValue;
    }

    /// <summary>
    /// A set, so adding the same entry twice keeps one copy.
    /// </summary>
    private readonly HashSet<ConfigEntryBase> _changedSettings = new HashSet<ConfigEntryBase>();

    /// <summary>
    /// A list, so unlike the set above it keeps its order and allows duplicates.
    /// </summary>
    private readonly List<ConfigEntryBase> _changedNow = new List<ConfigEntryBase>();

    /// <summary>
    /// Filled once by ReadDevBuild when the class's static fields are initialised.
    /// </summary>
    internal static readonly string DevBuild = ReadDevBuild();

    /// <summary>
    /// Keys compare by exact ordinal match, so differences in case or culture never merge two
    /// places. Each key maps to its own set of ints.
    /// </summary>
    private static readonly Dictionary<string, HashSet<int>> DetailPlaces = new Dictionary<string, HashSet<int>>(StringComparer.Ordinal);

    /// <summary>
    /// Parallel to BossBalanceWas and BossBalanceNow. The name at index i pairs with the number at
    /// index i in both arrays, twelve entries each, so adding or reordering an entry means changing
    /// all three arrays.
    /// </summary>
    private static readonly string[] BossBalanceKeys = new string[]
    {
        "Mosskin health", "Mosskin damage", "Mosskin earthquake damage",
        "Vordr health", "Vordr damage", "Vordr poison pool damage",
        "Gravejarl health", "Gravejarl damage",
        "Red One health", "Red One damage", "Red One sky damage", "Red One wolf health"
    };

    /// <summary>
    /// Read by index against BossBalanceKeys: index 0, Mosskin health, holds 1800 here and 5000 in
    /// BossBalanceNow.
    /// </summary>
    private static readonly float[] BossBalanceWas = new float[] { 1800f, 60f, 40f, 4000f, 90f, 10f, 3000f, 40f, 9000f, 95f, 70f, 600f };

    /// <summary>
    /// Same length and order as BossBalanceWas. Index 11, Red One wolf health, holds 900 here
    /// against 600 there.
    /// </summary>
    private static readonly float[] BossBalanceNow = new float[] { 5000f, 90f, 60f, 8000f, 135f, 15f, 10000f, 60f, 30000f, 140f, 105f, 900f };

    /// <summary>
    /// Static, so it is shared by every plugin instance. Being a List, it keeps repeated entries.
    /// </summary>
    internal static readonly List<string> PatchFailures = new List<string>();

    /// <summary>
    /// Maps a part's name to a phrase fit to show a player. Lookups use the default ordinal
    /// comparer, so a key must match exactly, case included.
    /// </summary>
    private static readonly Dictionary<string, string> PartPlainNames = new Dictionary<string, string>
    {
        { "DonorFeaturePatches", "the Hall of Mead shrine and cart hitching" },
        { "SkipLogosPatch", "skipping the startup logos" },
        { "Archery", "drawing and aiming a bow" },
        { "ArrowFlight", "how arrows fly and land" },
        { "ArrowRetrieval", "picking arrows back up" },
        { "BowCraft", "draw speed, reload, recoil and critical arrows" },
        { "Quiver", "the quiver bar and its keys" },
        { "SneakDamage", "the sneak hit readout" },
        { "CharacterPreviewPatches", "the character preview beside your bag" },
        { "LadderPatches", "climbing ladders comfortably" },
        { "TamedSummonPatches", "summoned warriors fighting beside you" },
        { "FactionSeats", "the map line about faction seats" },
        { "BagFill", "where new items land in your bag" },
        { "SwimmingPatches", "the swimming skill rewards" },
        { "CompanionBowPatches", "companions keeping the bow in hand" },
        { "FlashbangPatches", "the flash from lightning and explosions" },
        { "MountPatches", "riding mounts and taming ropes" },
        { "StatPatches", "the death counter and the leaderboard" },
        { "NetworkPatches", "sending settings and messages between the server and players" },
        { "PathSpeedPatches", "walking faster on your own paths and roads" },
        { "SupportPatches", "pieces holding more weight" },
        { "WorldTweakPatches", "the smaller world and building tweaks" },
        { "JoinMismatchPatches", "the message you get when your version does not match the server's" },
        { "ServerCharacterPatches", "characters kept on the server" },
        { "VirtualKeys", "the mod's own key bindings" }
    };

    /// <summary>
    /// Each method group becomes a delegate once, when the static fields are initialised, so no new
    /// delegate is made per call. VillageLife and SettlementSiege each appear twice, once for each
    /// of two methods.
    /// </summary>
    private static readonly Action[] Ticks = new Action[]
    {
        Content.PortalPicker.Tick,
        Content.MapIcons.Tick,
        Content.OrePins.Tick,
        Content.OldWorlds.Tick,
        Content.AdminPanel.Tick,
        Content.CompanionPins.Tick,
        Content.FactionMarkers.Tick,
        Content.FameHud.Tick,
        Content.BuildCamera.Tick,
        Content.CompanionVoice.Tick,
        Content.Mounts.Tick,
        Content.Plans.Tick,
        Content.PlanHands.Tick,
        Content.InventoryRows.Tick,
        Content.SharedChests.Tick,
        Content.GroundStore.Tick,
        Content.CartHitch.Tick,
        Content.DeathCounter.Tick,
        Content.MidgardSkills.Tick,
        Content.ServerListing.Tick,
        Content.Leaderboard.Tick,
        Content.DiscordFeed.Tick,
        Content.WorldGrid.Tick,
        Content.AreaSize.Tick,
        Content.RadialMenu.Tick,
        Content.GroundTools.Tick,
        Content.Excavation.Tick,
        Content.MistControl.Tick,
        Content.MapMarkers.Tick,
        Content.TrashAndRecycle.Tick,
        Content.ZoneBorders.Tick,
        Content.Diving.Tick,
        Content.ObliteratorPassives.Tick,
        Content.Flashbang.Tick,
        Content.FlowingWater.Tick,
        Content.Waterproofing.Tick,
        DoorAssist.Tick,
        Content.OreSupport.Tick,
        Content.ServerLimits.Tick,
        Content.AnimalLabels.Tick,
        Content.WishboneFinder.Tick,
        Content.AmmoReadout.Tick,
        Content.ClockHud.Tick,
        Content.Lanterns.Tick,
        Content.BeehiveRange.Tick,
        Content.LowSpec.Tick,
        Content.HuntingGlow.Tick,
        Content.ShipPlatform.Tick,
        Content.PieceDiscovery.Tick,
        Content.RarityGlow.Tick,
        Content.LegendCharge.Tick,
        Content.LegendForms.Tick,
        Content.EldavanPowers.Tick,
        Content.LegendRumours.Tick,
        Content.PackDoors.Tick,
        Content.PackWorld.Tick,
        Content.PackMap.Tick,
        Content.PackWards.Tick,
        Content.PackCollectors.Tick,
        Content.PackSkills.Tick,
        Content.PackHearth.Tick,
        Content.QuickBar.Tick,
        Content.WorldPregen.Tick,
        Content.VillageLife.ServerTick,
        Content.VillageLife.ClientTick,
        Content.VillageMarker.Tick,
        Content.SettlementSiege.ServerTick,
        Content.SettlementSiege.KeyTick,
        Content.GroundEffects.Tick,
        Content.TrainingYard.Tick,
        Content.LeviathanReturn.Tick
    };

    /// <summary>
    /// Held in its own field beside its label, StepAsideName, rather than in the Ticks array.
    /// </summary>
    private static readonly Action StepAsideCheck = StepAside.Check;

    private static readonly Action DiagnosticsCheck = Diagnostics.Tick;

    private static readonly Action AddonPump = Api.MidgardApi.Pump;

    /// <summary>
    /// Keyed by Type, so each type appears once however many times it is added.
    /// </summary>
    private static readonly HashSet<Type> BrokenTicks = new HashSet<Type>();

    /// <summary>
    /// The plain-words label that sits beside the StepAsideCheck delegate.
    /// </summary>
    private static readonly string StepAsideName = "StepAside on its tick";

    private static readonly string DiagnosticsName = "Diagnostics on its tick";

    private static readonly string AddonName = "the add-ons on their tick";

    /// <summary>
    /// Pairs with the label SettingsPumpName below, in the same way the other single delegates pair
    /// with their names.
    /// </summary>
    private static readonly Action SettingsPump = ConfigSync.Pump;

    private static readonly string SettingsPumpName = "re-applying changed settings";
}
