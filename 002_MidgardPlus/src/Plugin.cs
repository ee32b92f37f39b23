/*
 * Registers the mod's settings for traders, dungeons, weathering, items, networking, creatures,
 * maps, wards, tombstones and spawns in the BepInEx config file. Each resulting entry is assigned
 * to a static member of the feature class that reads it. Each method binds one group of features
 * and only creates entries; none of them reads a value back. Most entries go through the Bind,
 * Range and Choice helpers with a section constant. The network and player-cap entries call
 * base.Config.Bind directly with an AcceptableValueRange, and two personal options are wrapped in
 * Own. Those feature members are only assigned here, so these methods must run before any feature
 * reads them.
 */
using BepInEx;
using BepInEx.Configuration;
using MidgardPlus;
using MidgardPlus.Content;
using MidgardPlus.Patches;
using System;

namespace MidgardPlus
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Binds the world, building, quality-of-life, network and combat options of the world
        /// pack. BepInEx knows each entry by its section and key, so rewording a key string here
        /// means a value already saved in a config file under the old key is no longer read, and
        /// players fall back to the default without warning. Description text can change freely.
        /// </summary>
        private void BindWorldPack()
        {
            // The empty-string default makes this a string entry, so the comma list is kept
            // exactly as typed. The Trader:Item:Stack:Price format, with an optional boss as a
            // fifth part, is what the description promises players, and whatever reads
            // TraderLedger.ExtraGoods has to accept that same format.
            TraderLedger.ExtraGoods = Bind(SecWorld, "Trader extra goods", "", "More things for Haldor, Hildir and the Bog Witch to sell, on top of their own stock. " +
                "Write each one as Trader:Item:Stack:Price and split them with commas, like Haldor:Wood:50:25, Hildir:Tar:10:120, BogWitch:Honey:5:40. " +
                "Put a boss on the end, like Haldor:BlackMetal:10:300:Yagluth, and it only shows once that boss has fallen: for the whole world, or for each player on their own when Per player boss progression is on. " +
                "All in place of the trader name sells it everywhere. Items are prefab names. The village trader keeps its own server run stock. Empty adds nothing. This is a server setting.");
            // Another string entry holding a comma list, this time Item:Boss pairs. Its
            // description names the seven boss words and also allows any game key, so a reader of
            // BossLocks cannot assume the boss part is one of those seven names.
            TraderLedger.BossLocks = Bind(SecWorld, "Trader goods wait for bosses", "", "Hold back things the traders already sell until a boss falls, so the shop grows with the world. " +
                "Write each one as Item:Boss and split them with commas, like Wishbone:Elder, MeadTasty:Bonemass, BeltStrength:Eikthyr. " +
                "Boss names are Eikthyr, Elder, Bonemass, Moder, Yagluth, Queen and Fader, or any game key. It follows Per player boss progression like everything else that waits for a boss. " +
                "Empty changes nothing. This is a server setting.");
            // Range takes the default first and then the lowest and highest value. Here that is 0,
            // 0 and 240, so a shelf hold lasts at most 240 minutes, four hours. The default of 0
            // is the game's own behaviour, where a sale is final.
            TraderLedger.BuybackMinutes = Range(SecWorld, "Trader buyback minutes", 0, 0, 240, "Something you sell to Haldor, Hildir or the Bog Witch stays on their shelf for you for this many minutes, at exactly what they paid you, in case you sold the wrong thing. " +
                "Only you see it, and it goes when you buy it back, when the time runs out or when you leave the game. 0 is the game's own way: sold is sold. This is a server setting.");
            // The description prices a mend at this value times the item's quality. With the upper
            // bound of 1000, a quality 4 piece would cost up to 4000 coins. The default of 0
            // leaves trader mending switched off.
            TraderLedger.RepairCoins = Range(SecWorld, "Trader repair coins", 0, 0, 1000, "Haldor, Hildir and the Bog Witch mend your gear for coin. A Mend button sits over the Sell button, and each worn piece costs this many coins times its quality, what you wear first. If your purse runs short they mend what it covers. 0 is the game's own way, no mending at traders. This is a server setting.");
            // Each of the five room-count entries uses 0 as "keep the game's own count", with an
            // upper bound of 200 rooms. The description explains that a larger value is also the
            // point where generation keeps going until it reaches three quarters of it, so 100
            // would mean trying for 100 rooms and stopping no earlier than 75.
            DungeonRooms.BurialChambers = Range(SecWorld, "Burial chamber rooms", 0, 0, 200, "New world needed: this only changes dungeons in ground nobody has generated yet. How many rooms a Black Forest burial chamber tries to lay out. The game tries 40 and stops once it has 20 and every room it must have, so most come out small. " +
                "A bigger number here tries that many and keeps going to three quarters of it. 0 is the game's own. Big dungeons take longer to load on a slow machine. This is a server setting.");
            // Same 0 to 200 pattern as burial chambers, for the swamp crypts. The description
            // quotes the game's own figures of 30 tried and 20 kept.
            DungeonRooms.SunkenCrypts = Range(SecWorld, "Sunken crypt rooms", 0, 0, 200, "New world needed: this only changes dungeons in ground nobody has generated yet. How many rooms a swamp sunken crypt tries to lay out. The game tries 30 and stops once it has 20. " +
                "A bigger number here tries that many and keeps going to three quarters of it. 0 is the game's own. This is a server setting.");
            // Frost caves follow the same pattern, but the description gives no game figure. It
            // only promises that the setting changes anything once the number is higher than the
            // game's own.
            DungeonRooms.FrostCaves = Range(SecWorld, "Frost cave rooms", 0, 0, 200, "New world needed: this only changes dungeons in ground nobody has generated yet. How many rooms a mountain frost cave tries to lay out. " +
                "A bigger number than the game's own tries that many and keeps going to three quarters of it. 0 is the game's own. This is a server setting.");
            // Infested mines use the same 0 to 200 bounds and the same "0 is the game's own"
            // default as the other room counts.
            DungeonRooms.InfestedMines = Range(SecWorld, "Infested mine rooms", 0, 0, 200, "New world needed: this only changes dungeons in ground nobody has generated yet. How many rooms a Mistlands infested mine tries to lay out. " +
                "A bigger number than the game's own tries that many and keeps going to three quarters of it. 0 is the game's own. This is a server setting.");
            // Ashlands forts and ruins share this one entry; there is no separate setting for each
            // kind.
            DungeonRooms.AshlandsForts = Range(SecWorld, "Ashlands fortress rooms", 0, 0, 200, "New world needed: this only changes dungeons in ground nobody has generated yet. How many rooms an Ashlands fortress or ruin tries to lay out. " +
                "A bigger number than the game's own tries that many and keeps going to three quarters of it. 0 is the game's own. This is a server setting.");
            // The description adds this percentage once for every boss the world has beaten, on
            // top of the room counts. For example, at 10 with three bosses down, a dungeon asking
            // for 40 rooms would aim for 40 plus 30 percent, so 52. The upper bound of 50 caps the
            // step for each boss.
            DungeonRooms.GrowthPerBoss = Range(SecWorld, "Dungeons grow with each boss", 0, 0, 50, "Dungeons generated after a boss falls come out bigger, by this many percent for every boss the world has beaten, on top of the room numbers above. " +
                "So an early crypt stays small and one you find after Moder is a real delve. Only ground generated after the kill counts, and what is already there stays as it is. 0 turns it off. This is a server setting.");
            // Uses SecBuild rather than SecWorld, so this rain setting lives under the building
            // section of the config file even though it is bound in the world pack. The value is a
            // comma list that mixes material words and prefab names.
            Waterproofing.RainSpares = Bind(SecBuild, "Rain spares these pieces", "", "Pieces rain never wears down, even under the open sky, while everything else still weathers the way Rain wear multiplier says. " +
                "Write materials or piece names split with commas: wood, corewood, stone, iron, marble, ashstone, ancient or timber, or a prefab name like wood_wall_roof. " +
                "Waterproofed pieces are always spared. Empty spares nothing. This is a server setting.");
            // A bool entry whose false default is the game's own behaviour. The description ties
            // the exemption to a fire that is burning, so the decision has to be made again as
            // fires go out, not once when a piece is built.
            Waterproofing.FiresKeepRainOff = Bind(SecBuild, "Fires keep the rain off", false, "A piece inside the warmth of a burning fire, a hearth, a brazier or a torch takes no rain wear, " +
                "so a campfire under the stars keeps the posts around it dry. Once the fire goes out the rain gets to work again. Off is the game's own way. This is a server setting.");
            // Also a false-by-default bool in the building section. By its description it exempts
            // only wooden pieces from the wear they take while in water. Stone and metal, and rain
            // wear on dry land, stay under the other weathering settings.
            Waterproofing.DryDocks = Bind(SecBuild, "Wood in water stays sound", false, "The game wears down any piece standing in water, a little every minute until it sits at half health, " +
                "rain or shine, so dock posts, pier legs and stilts rot out from under you. Turn this on and wood, core wood, fine wood and every other wooden piece that stands in the water or sits right at the waterline takes no wet wear at all. " +
                "Stone and metal wear the way they always have, and rain on dry land still wears down unroofed wood the way Buildings decay in the rain and Rain wear multiplier say. Off is the game's own way. This is a server setting.");
            // A comma list of kind:number pairs in the quality-of-life section. The description
            // sets a precedence order for overlapping entries, from prefab name to specific kind
            // to broad kind. For example, with Wood:5 and materials:2 both set, Wood takes 5.
            ItemTuning.StackByKind = Bind(SecQoL, "Stack size by kind", "", "Stack sizes for one kind of item at a time, on top of Stack size multiplier. " +
                "Write kind:number split with commas, like materials:2, food:1.5, ammo:3, ore:4. " +
                "Kinds are materials, ore, food, meads, ammo, trophies, fish, valuables and everything, and an item's prefab name works too, like Wood:5. The most exact one wins: a name before ore, ore before materials. " +
                "Weapons, armour and tools never stack. Empty changes nothing. This is a server setting.");
            // Uses the same kind words as Stack size by kind. A value of 0 is allowed and means
            // weightless, so whatever reads this list cannot treat 0 as "unset".
            ItemTuning.WeightByKind = Bind(SecQoL, "Item weight by kind", "", "Weights for one kind of item at a time, on top of Item weight multiplier. " +
                "Write kind:number split with commas, like ore:0.5, Coins:0, trophies:0.25. The kinds are the same as Stack size by kind, and an item's prefab name works too. " +
                "0 weighs nothing. Empty changes nothing. This is a server setting.");
            // Bound directly rather than through a helper, under the literal section "0 -
            // Features", with an AcceptableValueRange so BepInEx keeps the stored value between 0
            // and 80. The default of 0 is a "leave alone" marker, not the game's 10 KB.
            NetworkPacing.QueueKilobytes = base.Config.Bind("0 - Features", "Network queue size", 0, new ConfigDescription("How much world data, in KB, this machine lets wait for each connection before it holds back more updates. The game uses 10. " +
                "A server with a good line can try 32 to 64 so players far apart see each other move more smoothly; a player on a weak line should leave it at 0. " +
                "It only changes how much this machine sends at once, never what is sent, so players and servers without it still join. 0 is the game's own, and 80 is the most.",
                new AcceptableValueRange<int>(0, 80)));
            // Percent of the game's send rate with bounds of 50 and 100. The entry can only slow
            // updates, never speed them up: at 50, the twenty updates a second quoted in the
            // description become ten.
            NetworkPacing.UpdateRatePercent = base.Config.Bind("0 - Features", "Network update rate", 100, new ConfigDescription("How often this machine sends world updates, in percent of the game's own twenty times a second. 100 is the game's own. " +
                "Lower it to 75 or 50 when your upload is what lags: things arrive a touch later, but far less gets stuck. It never goes above the game's own rate, and players and servers without it still join.",
                new AcceptableValueRange<int>(50, 100)));
            // Bounded from 10 to 64, so the entry can never go below the game's own player count
            // of 10.
            PlayerCap.MostPlayers = base.Config.Bind("0 - Features", "Most players", 10, new ConfigDescription("How many players a dedicated server lets in at once. 10 is the game's own. Raise it for a big community server, up to 64. " +
                "It is read only on the server itself, so players need nothing extra to join, and a host playing in their own game keeps the game's 10. " +
                "On a crossplay server the PlayFab network holds 32 devices with the server, so 31 players is the most there. " +
                "More players means more work for the server and more upload, so watch the server log and its frame time when you raise it.",
                new AcceptableValueRange<int>(10, 64)));
            // Range with a default of 2, a lowest value of 2 and a highest of 10. The stored value
            // can never drop below the game's own two-star limit, and 2 leaves spawning as the
            // game has it.
            StarLevels.MostStars = Range(SecCombat, "Most creature stars", 2, 2, 10, "The most stars a creature can spawn with. The game stops at 2. " +
                "Past that, a creature that already rolled two stars keeps rolling with the same chance for each star after, so three and four stars are rare and ten is a legend. " +
                "Each star adds health, damage and loot the game's own way, one more share of each. Creatures past two stars wear the two star look and show a gold +1, +2 and so on by their stars. " +
                "Bosses, tames and players are never touched. 2 is the game's own. This is a server setting.");
            // A comma list of biome:stars pairs, using the biome spellings listed in the
            // description. By the description it only raises the limit for those biomes above Most
            // creature stars.
            StarLevels.MostStarsByBiome = Bind(SecCombat, "Most stars by biome", "", "A higher star limit for some biomes, over Most creature stars. " +
                "Write biome:stars split with commas, like Plains:4, Mistlands:5, Ashlands:6. Biomes are Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, Ashlands, DeepNorth and Ocean. " +
                "Empty uses Most creature stars everywhere. This is a server setting.");
            // A false-by-default bool. The description describes it as a further limit applied on
            // top of Most creature stars and the biome limits, opening one star past two for each
            // boss beaten.
            StarLevels.FollowBosses = Bind(SecCombat, "Stars follow bosses beaten", false, "Stars past two only open up as the world beats bosses: one more star allowed for every boss down, never past Most creature stars or the biome's own limit. " +
                "A fresh world plays like the game, and the wilds get meaner as you go. Off lets the limits apply from day one. This is a server setting.");
            // A float entry because its default and bounds are written with the f suffix. The
            // description's own example works out as two stars past two times 0.1, which gives the
            // fifth bigger it quotes for a four-star creature.
            StarLevels.SizePerStar = Range(SecCombat, "Size per extra star", 0f, 0f, 0.5f, "How much bigger a creature grows for each star past two, as a share of its size. " +
                "0.1 makes a four star creature a fifth bigger than a two star one. It stops at two and a half times. 0 keeps every creature past two stars at the two star size. This is a server setting.");
            // A string holding a comma list of caps in order, one for each number of bosses
            // beaten, starting from none. With the example list of eight caps, a ninth boss would
            // run past the end of the list, and the description says skills are uncapped from that
            // point.
            SkillCaps.CapsByBoss = Bind(SecWorld, "Skill caps by bosses beaten", "", "Skills stop rising at a cap that lifts as bosses fall. " +
                "Write the caps in order split with commas, the first for no boss beaten, the next for one boss, and so on, like 20, 30, 40, 50, 60, 70, 85, 100. Past the end of the list skills are free again. " +
                "With Per player boss progression on each player counts their own bosses, so someone who skipped a fight stays capped until they win it. " +
                "It covers every skill, the MidgardPlus ones too, and never takes a level away. Empty is the game's own way. This is a server setting.");
            // All four loot multipliers are float ranges from 0 to 10 with a default of 1. A value
            // of 0 is allowed, so a drop can be scaled away entirely.
            LootMultipliers.AnimalLoot = Range(SecCombat, "Animal loot multiplier", 1f, 0f, 10f, "Scales what animals drop when they die, deer, boar, lox, wolves and the rest, on top of Creature loot multiplier. " +
                "2 is twice as much. 1 is the game's own. This is a server setting.");
            // Same 0 to 10 float range as animal loot. The description says it counts both the
            // game's bosses and the mod's own.
            LootMultipliers.BossLoot = Range(SecCombat, "Boss loot multiplier", 1f, 0f, 10f, "Scales what a boss drops when it dies, trophies included, on top of Creature loot multiplier. " +
                "It counts the game's bosses and the MidgardPlus ones alike. 1 is the game's own. This is a server setting.");
            // In the world section rather than combat. The description limits scaling to stackable
            // items and keeps each stack at least one and at most a full stack, so a single piece
            // of gear is never multiplied.
            LootMultipliers.ChestLoot = Range(SecWorld, "Found chest loot multiplier", 1f, 0f, 10f, "Scales stacks in chests the world made, in dungeons, camps and ruins, the first time they fill. " +
                "With Loot chests per player on it scales each player's own copy. Only things that stack are scaled, so gear and its loot rarity stay one of each, and a stack never drops below one or past a full stack. " +
                "1 is the game's own. This is a server setting.");
            // In the crafting section. The description names which ores and scrap it covers, and
            // leaves wood and stone to the general resource multiplier.
            LootMultipliers.OreYield = Range(SecCraft, "Ore yield multiplier", 1f, 0f, 10f, "Scales ore and scrap from deposits and rocks, copper, tin, iron, silver, black metal and flametal, on top of Resource yield multiplier and the Mining skill. " +
                "Wood and stone are left to Resource yield multiplier. 1 is the game's own. This is a server setting.");
            // An integer percent with a default of 30, a lowest value of 10 and a highest of 60.
            // Night can never take more than 60 percent of the day, and the default matches the 30
            // the description calls the game's own.
            Daylight.NightPercent = Range(SecWorld, "Night length percent", 30, 10, 60, "How much of each day is night, in percent. The game gives night 30. 20 makes long days and short nights, 45 long nights. " +
                "The whole day still lasts Day length in seconds, and sleeping still wakes you at dawn. 30 is the game's own. This is a server setting.");
            // The description shifts night by 12 points in summer and winter. With the default of
            // 30, that gives 18 percent in summer and 42 in winter.
            Daylight.SeasonsChangeDaylight = Bind(SecWorld, "Seasons change daylight", false, "With Seasons on, summer nights are 12 points shorter and winter nights 12 points longer than Night length percent, the way the north really turns. " +
                "Spring and autumn keep it as set. Off keeps every season the same. This is a server setting.");
            // Passes the section as the literal "9 - Crafting and inventory" instead of a
            // constant, so that string has to match exactly wherever else the same section is
            // named. The entries are split on semicolons, not commas, as the description's example
            // shows.
            RecipeTuning.RecipeChanges = Bind("9 - Crafting and inventory", "Recipe changes", "", "Change what a recipe costs, makes or needs. Split recipes with semicolons. " +
                "Write the item's prefab name, then x and how many one craft makes, then a colon and what it takes, then @ and the station and its level: Tar x6: Resin 8, Coal 4 @ workbench 2; IronNails x20: Iron 1; Chain @ forge 1; ArrowFlint: off. " +
                "Give Item 4+2 to also set how many more each upgrade costs. Off takes a recipe out. " +
                "Stations are workbench, forge, stonecutter, artisan, cauldron, blackforge, galdr, preptable, meadcauldron or none. " +
                "It works on MidgardPlus recipes too, and clearing it puts every recipe back at once. Empty changes nothing. This is a server setting.");
        }

        /// <summary>
        /// Binds the two building-section switches for pressure plates and lifts, plus the stranger
        /// option that goes with plates. All three are false-by-default bools.
        /// </summary>
        private void BindPackDoors()
        {
            // Off by default. The plate's own options, such as reach, hold time and who counts,
            // are set in the game and are not config entries here; this entry only turns the piece
            // on or off.
            PackDoors.Plates = Bind(SecBuild, "Pressure plates", false, "Adds a pressure plate to the hammer. Step on it and the doors around it swing open, then close again once it has been left alone for a moment. " +
                "Press the use key on a plate to set how close you step, how far it reaches, how long it holds, a delay, toggle mode, doors that start open, and who counts: players, your companions, your tames. " +
                "It never opens a locked door, a door that needs a key, or a door behind a ward whoever stepped on it could not open, and a mirrored pair of doors swings together when Double doors open together is on. " +
                "A plate near a lift calls the lift to its floor. This is a server setting.");
            // The description names Pressure plates as a requirement. That link is not expressed
            // in the binding: the two entries are independent bools.
            PackDoors.PlateStrangers = Bind(SecBuild, "Pressure plates let strangers in", false, "Lets whoever built a pressure plate switch on Strangers for it, so players the ward does not let in can open its doors too, for a shop or a guest hall. " +
                "Off keeps every plate to the players and companions its ward already trusts, and guild and party members count when their ward sharing is on. Needs Pressure plates on. This is a server setting.");
            // Off by default. Its description shares the pressure-plate feature with the plates,
            // since a plate beside a lift calls it to that floor.
            PackDoors.Lifts = Bind(SecBuild, "Lifts", false, "Adds a lift to the hammer: a floor with a platform that rides straight up to a height you set and back down. " +
                "Press the use key on it or on the platform to send it, or step on a pressure plate beside it to call it to your floor, and hold the alternate place key with use to set its height and speed. " +
                "Whoever the game gives the lift to moves it for everyone, every player sees it glide the same way, and anyone standing on it, companions and tames included, rides along. " +
                "It stops rather than come down on someone standing under it. Only players the ward lets in can send it. This is a server setting.");
        }

        /// <summary>
        /// Binds the world-section options for leviathan recovery, recovery timing, dropped items
        /// and floating or sinking items, and the crafting-section options for tree replanting.
        /// </summary>
        private void BindPackWorld()
        {
            // Off by default. The description limits recovery to leviathans that go down while
            // this setting is on, so switching it on later does not bring back ones already gone.
            LeviathanReturn.Enabled = Bind(SecWorld, "World recovery leviathans", false, "Leviathans come back. When one dives away or is mined out, World recovery notes the spot, and once nobody has been near for World recovery days it rises again right where it was, with all its ore, the way the game first set it down. " +
                "The flametal in the Ashlands lava counts too. It never rises under a ship, a dock or anything else a player built within 30 metres, or near a grave, and never while a player is close enough to watch it happen. " +
                "Only leviathans that go down while this is on are noted, so ones that sank before stay gone. Needs World recovery on. This is a server setting, and only the server or host runs it.");
            // A comma list of name=days pairs, unlike the colon lists in the world pack. The
            // description treats a very large number such as 100000 as "never", so there is no
            // separate off value.
            WorldRecovery.PlaceDays = Bind(SecWorld, "World recovery days per place", "", "Gives some places their own wait instead of World recovery days, as a comma list of name=days, like SunkenCrypt4=3, GoblinCamp2=14, Leviathan=5. " +
                "Use the same names as World recovery places, and Leviathan or LeviathanLava for the leviathans. A place you leave out waits World recovery days. " +
                "A huge number like 100000 means that place never comes back. Needs World recovery on. This is a server setting.");
            // A false-by-default bool. Like the other recovery options, it depends on World
            // recovery by its description only.
            WorldRecovery.TellPlayers = Bind(SecWorld, "World recovery tells players", false, "The first player to come back to a place World recovery made fresh is told it has woken again, with its dead walking and its chests full. The first time ever, Hugin lands and explains. Needs World recovery on. This is a server setting.");
            // Range with a default of 60, a lowest value of 0 and a highest of 10080 minutes,
            // which is exactly seven days. 0 is a special case meaning items never vanish, not
            // "vanish at once".
            DroppedItems.VanishMinutes = Range(SecWorld, "Dropped items vanish after", 60, 0, 10080, "How many minutes an item lies on the ground before it vanishes. The game uses 60. " +
                "The game's own rules still hold: nothing vanishes while a player is within 25 metres, inside a player base, stuck in tar, or when it is a placed piece. 0 means dropped items never vanish, which keeps everything but lets the ground fill up. This is a server setting.");
            // By its description this adds exemptions on top of Dropped items vanish after, and
            // does not replace that timer for other items.
            DroppedItems.SafePlaces = Bind(SecWorld, "Dropped items stay in safe places", false, "Dropped items never vanish inside an active ward, near a player base fire or workbench, within 20 metres of a grave, " +
                "and gear a player crafted or loot with a rarity step never vanishes anywhere, so a lost sword or an Epic drop waits for you however long you are gone. Everything else follows Dropped items vanish after. This is a server setting.");
            // The description makes this apply at the moment an item's time runs out, so it only
            // matters while Dropped items vanish after is above 0.
            DroppedItems.IntoChests = Bind(SecWorld, "Dropped items tidy into chests", false, "When a dropped item's time is up and a chest with room stands within 10 metres, it goes into that chest instead of vanishing. " +
                "The same chests as Chests collect items on the ground: never a private chest, a cart, a ship or a chest someone has open. This is a server setting.");
            // A distance in metres from 0 to 100, defaulting to 0, which plants right up to
            // crafting stations.
            TreeReplantPatches.KeepClear = Range(SecCraft, "Tree replant keep clear", 0, 0, 100, "No sapling is planted within this many metres of a workbench, forge or any other crafting station, " +
                "so the trees you clear around your base stay cleared while the forest further out grows back. 0 plants right up to the stations. " +
                "Only matters while Felled trees replant themselves is on. This is a server setting.");
            // A Choice whose default is its first option. The options are plain strings, so
            // changing the wording of "Same tree" or "Any tree that grows here" changes the values
            // players have to type or already have saved.
            TreeReplantPatches.Species = Choice(SecCraft, "Tree replant species", "Same tree", new[] { "Same tree", "Any tree that grows here" }, "Which sapling a felled tree leaves behind. Same tree plants the kind that stood there. " +
                "Any tree that grows here draws one at random from every sapling that suits the land at that spot, so a birch wood can come back mixed with beech and oak, " +
                "and a tree with no sapling of its own gets one that suits the land, if there is one. Only matters while Felled trees replant themselves is on. This is a server setting.");
            // The description doubles the replant chance in spring and blocks it in winter, and
            // relies on both Seasons and Felled trees replant themselves being on.
            TreeReplantPatches.FollowSeasons = Bind(SecCraft, "Tree replanting follows the seasons", false, "With Seasons on, the forest grows back with the year: in spring Tree replant chance counts twice, in summer and autumn it counts as set, " +
                "and in winter no sapling is planted at all, the ground is frozen. Needs Seasons and Felled trees replant themselves on. This is a server setting.");
            // A comma list that mixes prefab names with the group words listed in the description.
            // The description says it is read when an item is dropped, so items already lying in
            // the world keep their behaviour until dropped again.
            FloatRules.Floats = Bind(SecWorld, "Items that float", "", "Items that float on water even with Everything floats off, as a comma list of item prefab names, like SerpentScale, IronNails, " +
                "and these group words: trophies, meat, hides, gear, treasure, ores, bars and rarity. Gear is weapons, armour, tools and trinkets, treasure is coins, rubies, amber, amber pearls and silver necklaces, " +
                "and rarity is any piece with a loot rarity step or a supporter legendary. Empty adds nothing. Read when an item is dropped. This is a server setting.");
            // The description gives this list priority over both Everything floats and Items that
            // float, so an item named in both lists sinks.
            FloatRules.Sinks = Bind(SecWorld, "Items that sink", "", "Items that sink in water, as a comma list of item prefab names and the same group words as Items that float. " +
                "This wins over Everything floats and Items that float, so you can float everything but the ore, or sink the wood that the game lets float. Empty sinks nothing extra. Read when an item is dropped. This is a server setting.");
        }

        /// <summary>
        /// Binds the world-section map options for sharing, pins, arrivals, PvP and pings, and two
        /// quality-of-life options that stay under each player's control.
        /// </summary>
        private void BindPackMap()
        {
            // The default "Off" is the first of five options, each naming a group to share with.
            // The description stores the shared map in a separate file beside the world save, and
            // promises that sharing only ever adds to a map.
            MapShare.Mode = Choice(SecWorld, "Server map share", "Off", new[] { "Off", "Everyone", "Guild", "Party", "Guild and party" }, "The server keeps one shared map for the world. " +
                "What each player explores goes to the server, which saves it in its own file beside the world save and hands it back to everyone on the list when they join and as they play, " +
                "so the land your friends found shows on your map the way land from a cartography table does. Everyone shares with all players, Guild with your guild, Party with your party, " +
                "and Guild and party with both. Map only at cartography tables holds the shared land back until you read a table. " +
                "It only adds to maps: nothing on anyone's own map is ever taken away, and a player who turns Keep my map to myself on, or leaves, keeps their map as it is. " +
                "Off: as in the game, maps are only shared at cartography tables. This is a server setting.");
            // A false-by-default bool that, by its description, depends on Server map share.
            // Removing a marker only deletes it for everyone when the player who placed it removes
            // it; death markers are never shared.
            MapShare.Markers = Bind(SecWorld, "Server map shares markers", false, "With Server map share on, the markers players place are kept on the server too and shared with the same people. " +
                "The server never forgets a marker by itself: only the player who placed it can take it away, so a lost map gets its markers back on the next join. " +
                "Removing someone else's marker only takes it off your own map. Copy markers from map tables off, or a player's own Take markers other players left on map tables off, keeps other players' markers off that map. Death markers are never shared. " +
                "Off: only the explored land is shared. This is a server setting.");
            // Bound with base.Config.Bind and left unwrapped, unlike the two settings after it,
            // which pass through Own. Its description promises it always stays the player's own
            // choice, even on a server that controls player options.
            MapShare.KeepMine = base.Config.Bind(SecQoL, "Keep my map to myself", false, "On a server with Server map share, your explored land and markers stay on your own map and are not sent, and nothing shared comes in. Your map keeps everything it already has. This one always stays your own choice, even on a server that controls player options.");
            // The new entry is passed to Own together with false, and the result is what
            // MultiplayerTweaks.SkipValkyrie holds. The description says a server that controls
            // player options supplies the value while the player is connected.
            MultiplayerTweaks.SkipValkyrie = Own(base.Config.Bind(SecQoL, "Skip the Valkyrie ride", false, "A new character starts standing at the start stone instead of riding in on the Valkyrie, and the opening text and film for a new world are left out too. " +
                "On a server that controls player options, the server's value is used while you are connected."), false);
            // Wrapped in Own with false, the same way as Skip the Valkyrie ride. The description
            // excludes the mod's own Hugin messages from being marked read.
            MultiplayerTweaks.TutorialsRead = Own(base.Config.Bind(SecQoL, "Tutorials you turned off count as read", false, "While Hugin's tutorials are turned off in the game's settings, every tutorial you run into is marked as read, so turning them back on later does not bring a flock of old lessons. " +
                "MidgardPlus's own news from Hugin, like boss warnings, legendary rumours and the first village, is never marked, so it waits for you. " +
                "On a server that controls player options, the server's value is used while you are connected."), false);
            // This Choice and the three after it pass a trailing string equal to the default,
            // which the Choice calls for map share, tree species and tombstones do not. In every
            // Choice here the default is also the first option.
            MultiplayerTweaks.Arrival = Choice(SecWorld, "Arrival message", "As in the game", new[] { "As in the game", "No shout", "Group only", "Off" }, "What happens when a player joins and shouts I have arrived. " +
                "As in the game: everyone hears the shout and sees it on the map. No shout: it is said out loud for those nearby only, with no mark on the map. " +
                "Group only: only your party and guild members hear it and see where you came in. Off: nothing is said. This is a server setting.", "As in the game");
            // The description uses a 50 metre walk-in distance for the "Once you have been there"
            // option, and leaves markers that players place untouched.
            MultiplayerTweaks.PlacePins = Choice(SecWorld, "Trader and start stone pins", "As in the game", new[] { "As in the game", "Once you have been there", "Hidden" }, "The map icons for Haldor, Hildir, the Bog Witch and the start stone. " +
                "As in the game: they show for everyone as soon as the place exists. Once you have been there: each player sees one only after walking within 50 metres of it, so finding a trader means something again. " +
                "Hidden: they never show. Markers players place themselves are never touched. This is a server setting.", "As in the game");
            // Its trailing argument, "Players choose", equals its default, like the other Choice
            // calls in this method.
            MultiplayerTweaks.Pvp = Choice(SecWorld, "Player versus player", "Players choose", new[] { "Players choose", "Always on", "Always off" }, "Players choose: as in the game, each player ticks PvP in the inventory. " +
                "Always on or Always off sets it for everyone and locks the tick box. Always on with No friendly fire in groups on makes guilds and parties fight everyone but their own. This is a server setting.", "Players choose");
            // Three options, with "As in the game" as both the default and the trailing argument.
            MultiplayerTweaks.Pings = Choice(SecWorld, "Map pings", "As in the game", new[] { "As in the game", "Group only", "Off" }, "Pings from the map. As in the game: everyone sees them. " +
                "Group only: a ping reaches only your party and guild members. Off: nobody can ping the map. This is a server setting.", "As in the game");
        }

        /// <summary>
        /// Binds ward, bed, tombstone and early-spawn settings. All of them are server settings in
        /// the world or player sections, and each is either off by default or defaults to the
        /// game's own value.
        /// </summary>
        private void BindPackWards()
        {
            // A false-by-default bool. The description says guild assignments are kept while the
            // setting is off, so turning it off and on again restores them.
            GuildWards.Enabled = Bind(SecWorld, "Guild wards", false, "A ward can belong to a guild. On a ward you built, the alternate use key and use, Shift and E by default, steps its access through your group, just you, and your guild. " +
                "A guild ward lets in everyone in that guild for as long as they are in it, even when the builder leaves, and the guild leader and officers can switch it on and off with the use key as if they had built it. " +
                "Guild members who leave or are kicked lose access at once. Needs Guilds on. Off: wards work as before and any guild a ward was given to is kept for when it is back on. This is a server setting.");
            // A false-by-default bool. The description counts party and guild membership as ward
            // access here too.
            WardGuard.Portals = Bind(SecWorld, "Wards guard portals", false, "Nobody can step through a portal that stands inside an active ward they have no access to, and the portal destination picker stays shut for them too. " +
                "Your party, your guild and guild wards count as access, like everywhere else. Off: anyone can use any portal, as in the game. This is a server setting.");
            // A false-by-default bool. The description keeps pieces a player built usable by that
            // player even inside another player's ward.
            WardGuard.Stations = Bind(SecWorld, "Wards guard stations and beds", false, "Inside an active ward you have no access to, you cannot use workbenches, forges and other crafting stations, feed or empty smelters, kilns, furnaces, windmills and spinning wheels, use cooking stations and ovens, or lie down in a bed. " +
                "Anything you built yourself stays yours even inside somebody else's ward. Off: only chests, doors and the few things the game already guards are locked, as in the game. This is a server setting.");
            // A false-by-default bool covering anything that can be picked inside an active ward.
            WardGuard.Crops = Bind(SecWorld, "Wards guard crops", false, "Crops, berry bushes and anything else you can pick inside an active ward can only be picked by players the ward lets in, so nobody harvests your fields while you are away. " +
                "Off: anyone can pick anything, as in the game. This is a server setting.");
            // A false-by-default bool. By its description, a player's own boat or cart stays
            // usable even inside someone else's ward.
            WardGuard.Rides = Bind(SecWorld, "Wards guard boats and carts", false, "Inside an active ward you have no access to, you cannot steer a boat or hitch yourself to a cart. " +
                "Your own boat or cart stays yours, even parked in somebody else's ward. Off: anyone can take any boat or cart, as in the game. This is a server setting.");
            // A float range whose default of 1 is also its highest value, so it can only lower
            // monster damage to warded pieces, down to 0 for none. For example, at 0.5 a
            // 100-damage hit does 50.
            WardGuard.MonsterDamage = Range(SecWorld, "Monster damage in wards", 1f, 0f, 1f, "How much damage monsters do to building pieces inside an active ward, as a share of the usual. 0.5 is half, 0 means monsters cannot hurt your warded buildings at all. " +
                "Players, tames, fire and the weather are not affected, so raids still hurt the people in them. 1 is the game's own damage. This is a server setting.");
            // The player section holds this bool and the one after it. The description makes the
            // unclaimed-bed restriction a refinement of this setting.
            BedRest.SleepWithoutSpawn = Bind(SecPlayer, "Sleep without setting spawn", false, "Hold the alternate place key, Left Shift unless you changed it, and press the use key on a bed to lie down and sleep in it without claiming it or making it your spawn point. " +
                "Your own spawn stays where it was. The game's own rules for sleeping still apply: it has to be night, with a roof, a fire nearby, no enemies around and you dry. " +
                "Any bed works, even one another player claimed, unless Sleep only in unclaimed beds is on. Off is the game's own way. This is a server setting.");
            // Only meaningful while Sleep without setting spawn is on, by its description. The
            // binding itself does not tie the two entries together.
            BedRest.UnclaimedOnly = Bind(SecPlayer, "Sleep only in unclaimed beds", false, "While Sleep without setting spawn is on, you can only sleep that way in a bed nobody has claimed, or in one of your own, never in a bed another player claimed. This is a server setting.");
            // "Anyone", the game's own behaviour, is the first option and the default. God-mode
            // players are exempt by the description.
            TombLock.Who = Choice(SecWorld, "Who can open a tombstone", "Anyone", new[] { "Anyone", "Owner and group", "Owner only" }, "Who may open the tombstone you leave when you die. " +
                "Owner and group lets in you, your party and your guild. Owner only is just you. Players in god mode can always open it, so an admin can help. Anyone is the game's own way. This is a server setting.");
            // Range with a default of 0, a lowest value of 0 and a highest of 600 minutes, ten
            // hours. Here 0 means the lock never lapses, not that there is no lock.
            TombLock.Minutes = Range(SecWorld, "Tombstone lock minutes", 0, 0, 600, "How many minutes after a death the tombstone stays locked by Who can open a tombstone, before anyone may open it. Its hover shows how long is left. " +
                "Nothing is ever destroyed; the tombstone only opens up. 0 keeps it locked for as long as it stands. This is a server setting.");
            // A false-by-default bool. The description blocks deposits by dragging, quick moving
            // and place stacks, but leaves taking items out unchanged.
            TombLock.OnlyGive = Bind(SecWorld, "Tombstones only give", false, "Nothing can be put into a tombstone, not by dragging, not by quick moving and not with place stacks, so nobody can keep one as free storage that never breaks. " +
                "Taking your things out works exactly as before, and an emptied tombstone still goes away on its own. Off: tombstones take items like any chest, as in the game. This is a server setting.");
            // A false-by-default bool. The description ties each biome's allowed spawns to its own
            // boss and the ones before it, and excludes raids and events.
            EarlyBiomes.Enabled = Bind(SecWorld, "Early biomes stay early", false, "Creatures that only start to spawn once a later boss is dead stay out of the earlier biomes, so a new player in the Meadows or the Black Forest does not meet what the old hands woke up. " +
                "A biome keeps the spawns of its own boss and the ones before it: the Meadows block anything that needs the Elder or later, the Black Forest anything that needs Bonemass or later, and so on up to the Mistlands. " +
                "Raids and events are not touched, and creatures already in the world stay. Off: every spawn follows the world, as in the game. This is a server setting.");
            // Metres from the world's centre, from 0 to 12000, where 0 is a special case meaning
            // the whole world rather than no area.
            EarlyBiomes.Radius = Range(SecWorld, "Early biomes safe radius", 0, 0, 12000, "How far from the middle of the world, in metres, Early biomes stay early keeps its rules, so the land around the start stays gentle and further out the world grows with you. " +
                "0 means the whole world. Only matters while Early biomes stay early is on. This is a server setting.");
        }
    }
}
