/*
 * Keeps the admin panel's state and its fixed tables in static fields, so every window of the
 * panel reads one shared copy for as long as the class is loaded. Mutable picks such as window
 * positions, the current tab, search texts and raw input texts sit beside caches. Those caches
 * start at values like -1, -100 or true so that the first comparison forces a build. Most
 * read-only tables are arrays of localisation keys, where the index order is part of the meaning.
 * The rest map buttons to console text and features to config sections and keys. Weather is read
 * and held through field references into EnvMan and EnvSetup.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Server tools for people with permission.
    ///
    /// CHEATS AND TIME are the game's own commands in buttons: devcommands, god,
    /// ghost, fly, nocost, heal, repairall, puke, exploremap, pos, sleep, skiptime,
    /// tod, env, resetenv.
    ///
    /// OURS are this mod's own: report, legend and all its verbs, vault, water,
    /// altars, mark, places, map, profession, mosskin, vordr, gravejarl, ulfarr,
    /// bokr and thogn.
    /// </summary>
    internal static partial class AdminPanel
    {
        /// <summary>
        /// Guards writes to the audit file, so every access to that file should lock on this one
        /// object.
        /// </summary>
        private static readonly object AuditFileLock = new object();
        /// <summary>
        /// Keyed by a long id with a float time. Holds one entry per id that asked for audit data.
        /// </summary>
        private static readonly Dictionary<long, float> AuditAsked = new Dictionary<long, float>();
        /// <summary>
        /// -100 stands for "long ago", so the first request is never held back by a time gap
        /// measured from zero.
        /// </summary>
        private static float _auditAskedAt = -100f;
        /// <summary>
        /// Search text for the audit list. It is a separate field from _search, _itemSearch and
        /// _settingSearch, so each list's search text is stored on its own.
        /// </summary>
        private static string _auditSearch = "";
        /// <summary>
        /// These are localisation keys, and the order matters: code that picks a filter by index
        /// gets this sequence, with "all" at 0.
        /// </summary>
        private static readonly string[] AuditFilters = { "audit_filter_all", "audit_filter_settings", "audit_filter_commands", "audit_filter_refused" };
        /// <summary>
        /// Shared by the barracks and diplomacy windows: OpenDiplomacy passes this same value to
        /// Shell, so diplomacy opens wherever the barracks window's position points. It starts at
        /// Vector2.zero.
        /// </summary>
        private static Vector2 _barrPosition = Vector2.zero;
        /// <summary>
        /// ZDOID.None means no house is picked. Test against it, not against a default struct.
        /// </summary>
        private static ZDOID _barrHouseId = ZDOID.None;
        private static string _barrPick = string.Empty;
        /// <summary>
        /// Starts at -100 so that a dismiss timer compared against game time counts as long expired
        /// at startup.
        /// </summary>
        private static float _barrDismissAt = -100f;
        /// <summary>
        /// A separate field from _barrPosition, so a value stored for the loadout window never
        /// changes where the barracks and diplomacy windows open.
        /// </summary>
        private static Vector2 _loutPosition = Vector2.zero;
        /// <summary>
        /// Left and right variants are both listed, because Unity reports each physical key as its
        /// own KeyCode. Either side counts as the same modifier during key capture.
        /// </summary>
        private static readonly KeyCode[] CaptureModifiers = { KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt };
        /// <summary>
        /// How many setting rows are drawn at the start. A larger value means more UI objects are
        /// built per refresh.
        /// </summary>
        private static int _settingShown = SettingPage;
        /// <summary>
        /// A long key mapped to a list of longs. A list allows several entries per key, so repeated
        /// requests from one sender can be counted.
        /// </summary>
        private static readonly Dictionary<long, List<long>> RecentRequests = new Dictionary<long, List<long>>();
        /// <summary>
        /// Localisation keys for the leaderboard header. _boardSort indexes this array, so
        /// reordering it changes which column a saved sort value means.
        /// </summary>
        private static readonly string[] BoardColumns = { "panel_col_player", "panel_col_kills", "panel_col_bosses", "panel_col_deaths", "panel_col_pvp", "panel_col_time", "panel_col_days" };
        /// <summary>
        /// 1 selects "panel_col_kills" in BoardColumns, so the board sorts by kills by default.
        /// </summary>
        private static int _boardSort = 1;

        /// <summary>
        /// The palette runs dark to light: Deep, Top, PanelColor, Card, CardLit, so stacked
        /// surfaces stay readable against each other.
        /// </summary>
        private static readonly Color Deep = new Color32(18, 10, 24, 255);
        /// <summary>
        /// Each step up the palette raises every channel a little: Deep 18,10,24, Top 29,16,36,
        /// PanelColor 34,19,43, Card 42,24,52, CardLit 52,31,64. Neighbouring layers differ by only
        /// 3 to 12 per channel and keep one purple hue.
        /// </summary>
        private static readonly Color Top = new Color32(29, 16, 36, 255);
        private static readonly Color PanelColor = new Color32(34, 19, 43, 255);
        private static readonly Color Card = new Color32(42, 24, 52, 255);
        private static readonly Color CardLit = new Color32(52, 31, 64, 255);
        /// <summary>
        /// Gold is the accent colour. GoldLit and GoldPressed are its hover and pressed tints for
        /// button state colours.
        /// </summary>
        private static readonly Color Gold = new Color32(217, 164, 65, 255);
        /// <summary>
        /// GoldLit raises each channel of Gold, from 217,164,65 to 234,190,99, and GoldPressed
        /// lowers them to 184,136,50. So the lit tint is brighter and the pressed tint darker than
        /// the resting gold.
        /// </summary>
        private static readonly Color GoldLit = new Color32(234, 190, 99, 255);
        private static readonly Color GoldPressed = new Color32(184, 136, 50, 255);
        /// <summary>
        /// Warm off-white for body text; the diplomacy cards draw the standing and treaty lines in
        /// it.
        /// </summary>
        private static readonly Color TextColor = new Color32(234, 223, 207, 255);
        /// <summary>
        /// Greyer and lower in contrast than TextColor; the diplomacy window uses it for the
        /// placeholder shown while a faction has no row yet.
        /// </summary>
        private static readonly Color Muted = new Color32(169, 155, 176, 255);
        /// <summary>
        /// Close to Deep (26,15,31 against 18,10,24) but a little lighter, so it is a separate
        /// shade and not a second name for Deep.
        /// </summary>
        private static readonly Color Dark = new Color32(26, 15, 31, 255);
        /// <summary>
        /// Gold with alpha 90 of 255, about 35% opacity, so borders show without covering what lies
        /// behind them.
        /// </summary>
        private static readonly Color Edge = new Color32(217, 164, 65, 90);
        private static readonly Color Red = new Color32(184, 50, 58, 255);
        private static readonly Color Purple = new Color32(122, 63, 160, 255);

        /// <summary>
        /// Each entry pairs a group's localisation key with its buttons. Each Command holds a label
        /// key and the exact console text it sends, so the text must stay valid for the game's
        /// console or for this mod's "midgardplus" verb.
        /// </summary>
        private static readonly List<KeyValuePair<string, Command[]>> Groups = new List<KeyValuePair<string, Command[]>>
        {
            new KeyValuePair<string, Command[]>("panel_group_cheats", new[]
            {
                new Command("panel_cmd_devcommands", "devcommands"),
                new Command("panel_cmd_god", "god"),
                new Command("panel_cmd_ghost", "ghost"),
                new Command("panel_cmd_fly", "fly"),
                new Command("panel_cmd_nocost", "nocost"),
                new Command("panel_cmd_heal", "heal"),
                new Command("panel_cmd_repairall", "repairall"),
                new Command("panel_cmd_puke", "puke"),
                new Command("panel_cmd_exploremap", "exploremap"),
                new Command("panel_cmd_pos", "pos")
            }),
            new KeyValuePair<string, Command[]>("panel_group_time", new[]
            {
                new Command("panel_cmd_sleep", "sleep"),
                new Command("panel_cmd_skip5", "skiptime 300"),
                new Command("panel_cmd_skip30", "skiptime 1800"),
                new Command("panel_cmd_skip2h", "skiptime 7200"),
                new Command("panel_cmd_midday", "tod 0.5"),
                new Command("panel_cmd_normalday", "tod -1"),
                new Command("panel_cmd_clearweather", "env Clear"),
                new Command("panel_cmd_normalweather", "resetenv")
            }),
            new KeyValuePair<string, Command[]>("panel_group_midgardplus", new[]
            {
                new Command("panel_cmd_companionhorn", "spawn MP_CompanionHorn 1"),
                new Command("panel_cmd_gathererhorn", "spawn MP_GathererHorn 1"),
                new Command("panel_cmd_builderhorn", "spawn MP_BuilderHorn 1"),
                new Command("panel_cmd_gardenerhorn", "spawn MP_GardenerHorn 1"),
                new Command("panel_cmd_cart", "spawn Cart 1"),
                new Command("panel_cmd_cultivator", "spawn Cultivator 1"),
                new Command("panel_cmd_hammer", "spawn Hammer 1"),
                new Command("panel_cmd_hoe", "spawn Hoe 1"),
                new Command("panel_cmd_carrotseeds", "spawn CarrotSeeds 20"),
                new Command("panel_cmd_flashbang", "spawn MP_Flashbang 10"),
                new Command("panel_cmd_megingjord", "spawn BeltStrength 1"),
                new Command("panel_cmd_wishbone", "spawn Wishbone 1"),
                new Command("panel_cmd_demister", "spawn Demister 1"),
                new Command("panel_cmd_cryptkey", "spawn CryptKey 1"),
                new Command("panel_cmd_legend_all", "midgardplus legend all"),
                new Command("panel_cmd_legend_fill", "midgardplus legend fill"),
                new Command("panel_cmd_legend_give", "midgardplus legend"),
                new Command("panel_cmd_legend_test", "midgardplus legend test"),
                new Command("panel_cmd_legend_test_all", "midgardplus legend test all"),
                new Command("panel_cmd_report", "midgardplus report"),
                new Command("panel_cmd_vault", "midgardplus vault"),
                new Command("panel_cmd_vault_reload", "midgardplus vault reload"),
                new Command("panel_cmd_altars_pin", "midgardplus altars pin"),
                new Command("panel_cmd_places", "midgardplus places status"),
                new Command("panel_cmd_places_catchup", "midgardplus places catchup"),
                new Command("panel_cmd_water", "midgardplus water"),
                new Command("panel_cmd_water_retry", "midgardplus water retry"),
                new Command("panel_cmd_mosskin", "midgardplus mosskin"),
                new Command("panel_cmd_vordr", "midgardplus vordr"),
                new Command("panel_cmd_gravejarl", "midgardplus gravejarl"),
                new Command("panel_cmd_ulfarr", "midgardplus ulfarr"),
                new Command("panel_cmd_bokr", "midgardplus bokr"),
                new Command("panel_cmd_thogn", "midgardplus thogn"),
                new Command("panel_cmd_professions", "midgardplus profession")
            }),
            new KeyValuePair<string, Command[]>("panel_group_world", new[]
            {
                new Command("panel_cmd_tame", "tame"),
                new Command("panel_cmd_killenemies", "killenemies"),
                new Command("panel_cmd_removedrops", "removedrops"),
                new Command("panel_cmd_stopevent", "stopevent"),
                new Command("panel_cmd_save", "save"),
                new Command("panel_cmd_nospawn", "nospawn"),
                new Command("panel_cmd_genloc", "genloc"),
                new Command("panel_cmd_printcreatures", "printcreatures"),
                new Command("panel_cmd_tameskills", "tameskills"),
                new Command("panel_cmd_tameskills_max", "tameskills all 100"),
                new Command("panel_cmd_tameskills_reroll", "tameskills reroll")
            })
        };

        /// <summary>
        /// Ordinal sets compare names by exact case. A prefab name in another case counts as a
        /// different entry.
        /// </summary>
        private static readonly HashSet<string> VanillaItems = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Uses the same exact-case comparison as VanillaItems, so a name is found here only if it
        /// matches letter for letter.
        /// </summary>
        private static readonly HashSet<string> Skipped = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by ItemInfo, so a lookup finds an entry only with the same key object, or one
        /// ItemInfo treats as equal.
        /// </summary>
        private static readonly Dictionary<ItemInfo, Button> ItemRows = new Dictionary<ItemInfo, Button>();
        /// <summary>
        /// Keyed by string with exact-case comparison, unlike ItemRows, which is keyed by ItemInfo
        /// objects.
        /// </summary>
        private static readonly Dictionary<string, Button> CreatureRows = new Dictionary<string, Button>(StringComparer.Ordinal);
        /// <summary>
        /// Position of the main panel, separate from the barracks, loadout and dig window
        /// positions. It starts at Vector2.zero, while _digPosition starts 40 pixels in.
        /// </summary>
        private static Vector2 _position = Vector2.zero;
        /// <summary>
        /// Starts on Tab.Commands, which NavLeaves lists under Nav.Admin. So the initial tab
        /// belongs to Nav.Admin, not to Nav.Home, even though NavOrder puts Nav.Home first.
        /// </summary>
        private static Tab _tab = Tab.Commands;
        /// <summary>
        /// A separate field from _itemSearch, so the general search text and the item search text
        /// are stored independently.
        /// </summary>
        private static string _search = "";
        private static string _itemSearch = "";
        /// <summary>
        /// "All mods" and "All types" are plain text, not localisation keys like most labels here.
        /// Any comparison that detects the "no filter" state has to use the same literal.
        /// </summary>
        private static string _origin = "All mods";
        private static string _type = "All types";
        /// <summary>
        /// Quality starts at 1, the lowest item quality level.
        /// </summary>
        private static int _quality = 1;
        /// <summary>
        /// Quantity is kept as the raw text from the input field, so it has to be parsed before
        /// use. It starts as "1".
        /// </summary>
        private static string _quantity = "1";
        /// <summary>
        /// Sprites cached by exact-case name, so the same name in a different case is a separate
        /// entry.
        /// </summary>
        private static readonly Dictionary<string, Sprite> CreatureIcons = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        /// <summary>
        /// Starts as "midgardplus", the same word that begins the mod's own console commands in
        /// Groups and OursTyped.
        /// </summary>
        private static string _mod = "midgardplus";
        /// <summary>
        /// Search text for the settings list; it starts empty like the other search fields.
        /// </summary>
        private static string _settingSearch = "";
        /// <summary>
        /// -1 means no frame has been recorded yet. Any comparison against Time.frameCount fails
        /// until the first set.
        /// </summary>
        private static int _yoursOnlyFrame = -1;
        /// <summary>
        /// Name fragments that mark a prefab as a creature attack rather than a usable item. Most
        /// start with "_", so they match suffixes inside names; "attack" has no underscore and
        /// matches anywhere.
        /// </summary>
        private static readonly string[] CreatureOnly = { "attack", "_bite", "_claw", "_slam", "_spit", "_punch", "_stomp", "_taunt", "_sweep", "_shoot", "_breath", "_projectile" };
        /// <summary>
        /// Prefixes of items carried by creatures. Matching these is a prefix test, not a substring
        /// test.
        /// </summary>
        private static readonly string[] CarriedByCreatures = { "FW_", "SP_" };
        /// <summary>
        /// Setting rows per config, built once and reused. _rowsPlugins, _rowsKeys and _rowsStale
        /// decide when the cache is rebuilt.
        /// </summary>
        private static Dictionary<ModConfig, List<SettingRow>> _rowsCache = new Dictionary<ModConfig, List<SettingRow>>();
        /// <summary>
        /// -1 counts as "never built", so the first comparison against the real plugin count forces
        /// a build.
        /// </summary>
        private static int _rowsPlugins = -1;
        /// <summary>
        /// Starts true so that the first draw always builds the rows.
        /// </summary>
        private static bool _rowsStale = true;
        /// <summary>
        /// A key count of -1 differs from any real count, so a cache built before any keys were
        /// seen is treated as stale.
        /// </summary>
        private static int _rowsKeys = -1;
        /// <summary>
        /// Config files already being watched. Keeping a set means each file is added only once,
        /// however often the rows are rebuilt.
        /// </summary>
        private static readonly HashSet<ConfigFile> RowsWatched = new HashSet<ConfigFile>();
        /// <summary>
        /// Index 0 is empty so that each faction's number can index this array directly. Faction 0
        /// has no lore line.
        /// </summary>
        private static readonly string[] FactionLore = { "", "factions_panel_hearthguard", "factions_panel_ashen_host", "factions_panel_ulfhednar", "factions_panel_saekonungar", "factions_panel_jotnar" };
        /// <summary>
        /// The index order must match the mode numbers the dig tool uses, because names are looked
        /// up by position.
        /// </summary>
        private static readonly string[] DigModeNames = { "tabs_mode_pit", "tabs_mode_corridor", "tabs_mode_trench", "tabs_mode_mound", "tabs_mode_flatten", "tabs_mode_ramp", "tabs_mode_stairs", "tabs_mode_hill", "tabs_mode_bowl", "tabs_mode_dome", "tabs_mode_terraces", "tabs_mode_circle", "tabs_mode_ring" };
        /// <summary>
        /// Indexed by position like DigModeNames: 0 is forward, 1 backward and 2 centre. An index
        /// of 3 or more falls outside the array.
        /// </summary>
        private static readonly string[] DigDirectionNames = { "tabs_dir_forward", "tabs_dir_backward", "tabs_dir_centre" };
        /// <summary>
        /// Four paint keys indexed the same way: 0 dirt, 1 paved, 2 grass, 3 no change.
        /// </summary>
        private static readonly string[] DigPaintNames = { "tabs_paint_dirt", "tabs_paint_paved", "tabs_paint_grass", "tabs_paint_nochange" };
        /// <summary>
        /// Starts 40 pixels in from the left edge.
        /// </summary>
        private static Vector2 _digPosition = new Vector2(40f, 0f);
        /// <summary>
        /// The hb_p_ prefix keeps these keys apart from AdminGuide's hb_a_ keys and SoonLines'
        /// hb_soon_ keys. Nav.Home lists only Tab.Guide in NavLeaves.
        /// </summary>
        private static readonly string[] PlayerGuide = { "hb_p_intro", "hb_p_first", "hb_p_keys", "hb_p_comp", "hb_p_build", "hb_p_world", "hb_p_village", "hb_p_legend", "hb_p_sail", "hb_p_player", "hb_p_prod", "hb_p_craft", "hb_p_ui", "hb_p_megin", "hb_p_help" };
        private static readonly string[] AdminGuide = { "hb_a_install", "hb_a_panel", "hb_a_areas", "hb_a_perf", "hb_a_cmd", "hb_a_old", "hb_a_dev", "hb_a_logs", "hb_a_megin", "hb_a_fix" };
        private static readonly string[] SoonLines = { "hb_soon_tiers", "hb_soon_factions", "hb_soon_capitals", "hb_soon_megin", "hb_soon_bosses", "hb_soon_catchup", "hb_soon_skjoldr" };
        /// <summary>
        /// The order of the top navigation buttons. Each Nav here needs an entry in NavLeaves, or
        /// the lookup for its tabs fails.
        /// </summary>
        private static readonly Nav[] NavOrder = { Nav.Home, Nav.Server, Nav.GameSettings, Nav.Admin };
        /// <summary>
        /// The tabs under each top-level section. The first tab in each array is the natural
        /// default when that section opens.
        /// </summary>
        private static readonly Dictionary<Nav, Tab[]> NavLeaves = new Dictionary<Nav, Tab[]>
        {
            { Nav.Home, new[] { Tab.Guide } },
            { Nav.Server, new[] { Tab.Leaderboard, Tab.Factions, Tab.Supporters } },
            { Nav.GameSettings, new[] { Tab.Settings, Tab.Presets, Tab.Mods, Tab.Audit } },
            { Nav.Admin, new[] { Tab.Commands, Tab.Items, Tab.Creatures, Tab.Players } }
        };
        /// <summary>
        /// Held as raw text, like _quantity and the spawn fields, and starts empty.
        /// </summary>
        private static string _commandLine = "";
        /// <summary>
        /// The alias name and its command text are kept in two fields, both empty at the start.
        /// </summary>
        private static string _newAliasName = "";
        private static string _newAliasText = "";
        /// <summary>
        /// Extra typed verbs offered beside a button group. Groups without an entry here, such as
        /// the mod's own group, get none.
        /// </summary>
        private static readonly Dictionary<string, string[]> GroupVerbs = new Dictionary<string, string[]>
        {
            { "panel_group_cheats", new[] { "goto", "tp", "where" } },
            { "panel_group_time", new[] { "settime", "weather" } },
            { "panel_group_world", new[] { "kill", "spawn", "broadcast" } }
        };
        /// <summary>
        /// Each command text ends with a space, because the player still has to type an argument
        /// after it. Trimming the space would join the verb and the argument.
        /// </summary>
        private static readonly Command[] OursTyped =
        {
            new Command("panel_cmd_mark", "midgardplus mark "),
            new Command("panel_cmd_recovery", "midgardplus recovery "),
            new Command("panel_cmd_forget", "midgardplus profession forget ")
        };
        /// <summary>
        /// The first words accepted after "midgardplus". A verb missing from this list is not
        /// recognised as one of the mod's own.
        /// </summary>
        private static readonly string[] OursWords = { "report", "legend", "vault", "altars", "places", "map", "water", "mark", "recovery", "profession", "mosskin", "vordr", "gravejarl", "ulfarr", "bokr", "thogn" };
        private static string _newAdmin = "";
        private static string _presetName = "";
        /// <summary>
        /// Default panel size in pixels, 1100 by 760.
        /// </summary>
        private static Vector2 _size = new Vector2(Width, Height);

        /// <summary>
        /// Each row is laid out as: [0] a feature slug, [1] the config section it belongs under,
        /// then the setting keys it groups. The first key is usually the main switch for the
        /// feature.
        /// </summary>
        private static readonly string[][] SettingFeatures =
        {
            new[] { "companions", "0 - Features", "Companions", "Companions per player", "Companion body", "Companion gear", "Companion health multiplier", "Companion star level", "Scale companion to player skill", "Companion minimum strength", "Companion recall distance", "Gatherer reach", "Gatherer ignore list", "Gatherer leaves animal food alone", "Gatherer chest range", "Gatherer combat strength", "Builder work range", "Guard radius", "Guard leash", "Feeder range", "Feeder look", "Companion food duration multiplier", "Companions get unstuck", "Companion retreat health", "Companions fight smarter", "Companion combat log", "Gatherers stack onto matching chests", "Companions keep their gear", "Filter companion names", "The horn calls companions over", "The horn leaves companions that were told to stay", "Companions of each kind per player", "Companions can be unarmed", "Companion unarm key", "Companions need a barracks", "Companions per barracks" },
            new[] { "companion-levels", "7 - Companions", "Companion levels", "Companion XP multiplier", "Companion max level", "Companion death XP loss" },
            new[] { "companion-gear-by-level", "7 - Companions", "Companion gear by level" },
            new[] { "companions-keep-levels", "7 - Companions", "Companions keep their levels" },
            new[] { "companion-map-icons", "1 - Quality of Life", "Companion map icons" },
            new[] { "companion-talk", "7 - Companions", "Companion talk" },
            new[] { "builders-kilns", "7 - Companions", "Builders load wood into kilns" },
            new[] { "companion-jobs", "0 - Features", "Companion jobs", "Cook stock target" },
            new[] { "tames-portals", "1 - Quality of Life", "Tames follow through portals", "Tames through portals", "Portal travel radius", "Portal creature limit", "Portals take wolves", "Portals take boars", "Portals take lox", "Creatures left at portals" },
            new[] { "parties", "6 - World", "Parties", "Party size limit", "Party members share wards", "No friendly fire in parties", "Force map visibility" },
            new[] { "guilds", "6 - World", "Guilds", "Guild size limit", "Guild members share wards", "No friendly fire in guilds", "Group members share wards", "No friendly fire in groups" },
            new[] { "proximity-voice", "6 - World", "Proximity voice", "Voice range", "Voice muted on the server", "Voice use my microphone", "Voice push to talk key", "Voice activation", "Voice activation level", "Voice microphone device", "Voice microphone gain", "Voice auto gain", "Voice volume", "Voice muted players", "Voice player volumes", "Hear my own voice" },
            new[] { "equipment-slots", "9 - Crafting and inventory", "Equipment and quick slots allowed", "Equipment and quick slots", "Food slots", "Ammo slot", "Quick slots take any item", "Quick food 1 key", "Quick food 2 key", "Quick food 3 key", "Ammo switch key", "Trinket slot", "Second ammo slot", "Quick slots", "Quick slot 1 key", "Quick slot 2 key", "Quick slot 3 key", "Quick slot 4 key", "Quick slot 5 key", "Quick slot 6 key", "Quick slots swap back", "Second utility slot", "Misc slots", "Slots refill from your bag", "Slots unlock as you progress", "Eat from food slots key", "Quick slot bar" },
            new[] { "hud-layout", "1 - Quality of Life", "Move HUD pieces", "HUD layout key", "HUD layout snapping", "Longest HUD bar" },
            new[] { "npc-factions", "6 - World", "NPC factions", "NPC faction event minutes", "NPC faction event distance", "Faction fame", "NPC factions leave guarded supplies", "Hearthguard forgive minutes", "Great battle chance", "Hearthguard numbers multiplier", "Ashen Host numbers multiplier", "Ashen Host strength", "Faction oaths" },
            new[] { "faction-war", "6 - World", "Factions raid each other", "More factions", "Wolf clans turn at night", "Faction diplomacy", "Diplomacy window key" },
            new[] { "mosskin", "0 - Features", "Mosskin boss", "Mosskin health", "Mosskin damage", "Mosskin size", "Mosskin rage phases", "Mosskin second phase health", "Mosskin third phase health", "Mosskin rage damage step", "Mosskin rage speed step", "Mosskin rage attack rate step", "Mosskin earthquake", "Mosskin earthquake damage", "Mosskin earthquake radius", "Mosskin earthquake cooldown", "Mosskin vine traps", "Mosskin vine trap cooldown", "Mosskin vine trap range", "Mosskin arrival distance", "Mosskin weak to", "Mosskin shrugs off", "Mosskin music" },
            new[] { "gravejarl", "0 - Features", "Gravejarl boss", "Gravejarl health", "Gravejarl damage", "Gravejarl size", "Gravejarl weak to", "Gravejarl shrugs off", "Gravejarl arrival distance", "Gravejarl weapon rack", "Gravejarl carries a bow", "Gravejarl grave axe health", "Gravejarl rage phases", "Gravejarl second phase health", "Gravejarl third phase health", "Gravejarl rage damage step", "Gravejarl rage speed step", "Gravejarl rage attack rate step", "Gravejarl warband", "Gravejarl warband size", "Gravejarl warband limit", "Gravejarl warband cooldown" },
            new[] { "ulfarr", "0 - Features", "Ulfarr boss", "Ulfarr health", "Ulfarr damage", "Ulfarr size", "Ulfarr weak to", "Ulfarr shrugs off", "Ulfarr arrival distance", "Ulfarr stages", "Ulfarr second stage health", "Ulfarr third stage health", "Ulfarr stage damage step", "Ulfarr pounce", "Ulfarr pounce cooldown", "Ulfarr pack", "Ulfarr pack size", "Ulfarr pack limit", "Ulfarr frost breath", "Ulfarr frost burst", "Ulfarr frost burst cooldown", "Ulfarr cold aura", "Ulfarr snowstorm" },
            new[] { "redone", "0 - Features", "Red One boss", "Red One health", "Red One damage", "Red One size", "Red One arrival distance", "Red One throws his spear", "Red One spear beam", "Red One lightning", "Red One ravens", "Red One raven feathers", "Red One stages", "Red One second stage health", "Red One third stage health", "Red One stage damage step", "Red One wolves", "Red One wolf health", "Red One calls the sky", "Red One sky cooldown", "Red One sky damage", "Red One weak to", "Red One shrugs off" },
            new[] { "vordr", "0 - Features", "Vordr boss", "Vordr health", "Vordr damage", "Vordr size", "Vordr stages", "Vordr second stage health", "Vordr third stage health", "Vordr calls the water", "Vordr water summons per stage", "Vordr soaks", "Vordr poison pools", "Vordr poison pool damage", "Vordr fire under the water", "Vordr reed wall", "Vordr reed wall cooldown", "Vordr reed wall roots" },
            new[] { "thogn", "0 - Features", "Thogn boss", "Thogn health", "Thogn damage", "Thogn size", "Thogn weak to", "Thogn shrugs off", "Thogn arrival distance", "Thogn stages", "Thogn second stage health", "Thogn third stage health", "Thogn stage damage step", "Thogn towers answer", "Thogn tower allies", "Thogn mender healing", "Thogn ward", "Thogn ward cooldown", "Thogn ward strength", "Thogn seekers answer", "Thogn seekers per stage", "Thogn fire shower and ice ring", "Thogn silence", "Thogn silence range" },
            new[] { "cinematic-bosses", "0 - Features", "Cinematic boss fights", "Cinematic boss intro", "Cinematic boss music", "Cinematic boss arena", "Cinematic arena healing", "Cinematic boss stage set pieces", "Cinematic boss super moves", "Cinematic super move damage", "Cinematic boss ambient magic", "Cinematic boss deaths", "Cinematic slow motion" },
            new[] { "extra-bosses", "6 - World", "Extra bosses", "Extra boss strength", "Extra boss powers", "Extra boss stays minutes", "Extra boss loot", "Extra boss trophy chance", "Extra boss prize chance" },
            new[] { "skill-caps", "6 - World", "Skill caps by bosses beaten", "Trader goods wait for bosses" },
            new[] { "per-player-boss-progress", "6 - World", "Per player boss progression", "Boss progress share range" },
            new[] { "forsaken-stands", "6 - World", "Forsaken powers from trophies on item stands", "Forsaken power stands need a workbench" },
            new[] { "boss-scaling", "6 - World", "Boss scaling", "Boss scaling most players", "Boss scaling health share", "Boss scaling damage share", "Boss scaling summon share", "Boss scaling alone relief", "Boss scaling grows with the world" },
            new[] { "village", "6 - World", "Village", "Village near the start", "Village biome", "Village rarity", "Villagers per village", "Village trader restock minutes", "Village trader purse", "Village trader buys from players", "Village standing changes prices", "Village growth", "Village growth days", "Village folk talk", "Village rumours mark the map", "Village walls", "Village tiers" },
            new[] { "trader-ledger", "6 - World", "Trader extra goods", "Trader goods wait for bosses", "Trader buyback minutes", "Trader repair coins" },
            new[] { "bigger-dungeons", "6 - World", "Dungeons grow with each boss", "Burial chamber rooms", "Sunken crypt rooms", "Frost cave rooms", "Infested mine rooms", "Ashlands fortress rooms" },
            new[] { "star-levels", "4 - Combat", "Most creature stars", "Most stars by biome", "Stars follow bosses beaten", "Size per extra star" },
            new[] { "creature-traits", "0 - Features", "Creature traits", "Creature trait chance", "Creature trait strength", "Shielded trait weight", "Hardy trait weight", "Enraged trait weight", "Reflective trait weight", "Creature traits pay better" },
            new[] { "sieges", "0 - Features", "Upgraded sieges", "Siege strength", "Siege waves", "Siege length", "Sieges grow with your world", "Siege check minutes", "Siege chance", "Siege book", "Disabled sieges", "Faction sieges", "Seasonal sieges", "Siege warning seconds", "Siege rewards", "Siege defense scoring", "War horn shrine", "War horn shrine cooldown minutes", "Sieges grow with your wealth", "Wealth siege strength", "Wealth siege cap", "Factions envy wealth", "Settlement assaults", "Settlement assault cooldown minutes", "Villages held by the Ashen Host", "Village raids", "Village raid chance" },
            new[] { "upgrade-tree", "6 - World", "Upgrade tree", "Upgrade tree skill total per level", "Upgrade tree points per level", "Upgrade tree points per milestone", "Upgrade tree max points", "Upgrade tree respec cost", "Upgrade tree respec cooldown minutes", "Upgrade tree strength", "Upgrade tree key" },
            new[] { "healer-companion", "0 - Features", "Healer companion", "Healer heal amount", "Healer heal seconds", "Healer heal range", "Healer heals to full", "Healer heal extra seconds" },
            new[] { "flowing-water", "3 - Building", "Flowing water", "Water flow seconds", "Water cells per source", "Water spread distance", "Water cells in the world", "Water sources per player", "Waterproofed pieces hold water", "Water worked out by" },
            new[] { "waterfalls", "3 - Building", "Waterfalls", "Waterfall max drop" },
            new[] { "trophy-displays", "3 - Building", "Trophy displays" },
            new[] { "excavation", "0 - Features", "Excavation", "Excavation max size", "Excavation max depth", "Excavation key", "Excavation rotate left key", "Excavation rotate right key" },
            new[] { "glass", "0 - Features", "Glass and round pieces" },
            new[] { "dvergr-marble", "0 - Features", "Dvergr and marble pieces" },
            new[] { "reinforced-chest", "0 - Features", "Reinforced chest", "Reinforced chest size" },
            new[] { "food-barrels", "0 - Features", "Food barrels" },
            new[] { "saga-book", "0 - Features", "Saga Book", "Deeds", "Deed reward strength", "Saga Book key" },
            new[] { "bounties", "0 - Features", "Bounties", "Bounty reward strength", "Bounty creature strength", "Bounty time limit minutes", "Bounty cooldown minutes" },
            new[] { "item-drawers", "0 - Features", "Item drawers", "Item drawer capacity" },
            new[] { "world-grid-mode", "3 - Building", "World grid mode" },
            new[] { "world-grid", "3 - Building", "World grid", "World grid size", "Crop grid size", "World grid key", "World grid size key", "World grid lines on the ground" },
            new[] { "zone-borders", "3 - Building", "Zone borders", "Zone borders key" },
            new[] { "extra-snap", "3 - Building", "Extra snap points" },
            new[] { "sign-snap", "3 - Building", "Sign snap points" },
            new[] { "target-snap", "3 - Building", "Target snap point selection", "Cycle target snap point key" },
            new[] { "build-camera", "3 - Building", "Build camera", "Build camera placement", "Build camera reach", "Build camera distance", "Build camera speed", "Build camera wheel turns pieces", "Build camera key" },
            new[] { "builder-plans", "3 - Building", "Builder plans", "Plan mode key" },
            new[] { "build-area", "3 - Building", "Build area width", "Build area length", "Terrain area width", "Terrain area length", "Planting row width", "Planting row length", "Area wider", "Area narrower", "Area longer", "Area shorter", "Area side", "Show area size while building", "Planting preview", "Planting guide", "Planting snap", "Planting restriction", "Planting nudge step" },
            new[] { "hoe-squares", "3 - Building", "Hoe and cultivator work in squares", "Hoe radius multiplier", "Ground tools higher key", "Ground tools lower key", "Ground tools height step" },
            new[] { "hoe-scroll", "3 - Building", "Scroll to size the hoe and cultivator", "Hoe and cultivator size key" },
            new[] { "terrain-height", "3 - Building", "Terrain height limit" },
            new[] { "reset-ground", "3 - Building", "Reset ground on the hoe" },
            new[] { "free-building", "3 - Building", "Free building" },
            new[] { "no-stability", "3 - Building", "Ignore structural stability", "Structural support multiplier" },
            new[] { "remove-without-station", "3 - Building", "Remove pieces without their station" },
            new[] { "stations-open", "3 - Building", "Stations without roof or fire" },
            new[] { "rain-decay", "3 - Building", "Buildings decay in the rain", "Rain spares these pieces", "Fires keep the rain off" },
            new[] { "dry-docks", "3 - Building", "Wood in water stays sound" },
            new[] { "build-guard", "3 - Building", "Protect built pieces from", "Boats take no damage", "Boats take no water damage", "Carts take no damage", "Carts take no water damage" },
            new[] { "material-support", "3 - Building", "Support strength by material", "Support reach by material" },
            new[] { "fires-on-wood", "3 - Building", "Fires on wooden floors", "Raised hearth floor" },
            new[] { "repair-connected", "3 - Building", "Repair connected pieces" },
            new[] { "hammer-apart", "3 - Building", "Hammer takes apart ships and carts" },
            new[] { "hammer-apart-loaded", "3 - Building", "Ships and carts come apart loaded" },
            new[] { "tiered-portals", "0 - Features", "Tiered portals", "Tiered portal glow", "Silver portal follows its tier", "Portal perks follow tiers" },
            new[] { "portal-glow", "1 - Quality of Life", "Glow on game portals" },
            new[] { "portal-picker", "1 - Quality of Life", "Portal destination picker", "Portal picker on E", "Portal picker keeps your order", "Portal picker move up key", "Portal picker move down key" },
            new[] { "portal-setup", "1 - Quality of Life", "Portal setup" },
            new[] { "portals-carry", "1 - Quality of Life", "Portals carry everything", "Portal toll", "Portal toll free items", "Items portals never carry" },
            new[] { "portal-carts", "1 - Quality of Life", "Carts through portals" },
            new[] { "portal-enemies", "1 - Quality of Life", "Enemies at portals" },
            new[] { "portal-speed", "1 - Quality of Life", "Faster portal travel" },
            new[] { "portal-stations", "0 - Features", "Portal stations", "Travel stone cooldown" },
            new[] { "world-finds", "0 - Features", "World finds" },
            new[] { "saga-stones", "0 - Features", "Saga stones" },
            new[] { "carried-maps", "0 - Features", "Carried maps", "Paint roads on carried maps", "Paint road key" },
            new[] { "map-at-the-table", "6 - World", "Map only at cartography tables" },
            new[] { "ships-map", "1 - Quality of Life", "Ships and portals on the map" },
            new[] { "everything-floats", "6 - World", "Everything floats" },
            new[] { "collateral", "6 - World", "Trolls and bosses smash the area", "Collateral damage share" },
            new[] { "cart-hitch", "1 - Quality of Life", "Hitch carts with a key", "Cart hitch range", "Cart hitch key" },
            new[] { "map-tables", "1 - Quality of Life", "Copy markers from map tables", "Take markers other players left on map tables" },
            new[] { "recipe-discovery", "6 - World", "Recipe discovery" },
            new[] { "mistlands-mist", "1 - Quality of Life", "Mistlands mist" },
            new[] { "hunting", "6 - World", "Hunting skill", "Hunting glow allowed", "Hunting glow range", "Hunting glow", "Hunting glow strength" },
            new[] { "loot-rarity", "6 - World", "Loot rarity", "Loot rarity chance", "Loot rarity strength", "Loot rarity damage type marks", "Loot rarity curse chance", "Loot rarity adds gear to found chests", "Loot rarity glow", "Loot rarity more marks", "Loot rarity names", "Loot sets", "Haldor gambles", "Marks awaken" },
            new[] { "supporter-legendaries", "6 - World", "Supporter legendaries in loot", "Legendary form key", "Legendary vault offline", "Vault gear crafting", "Hrodvitnir draws blood", "Alfodr ravens key", "Gungnir name key", "Sajakain name key", "Gungnir eye key", "Gungnir einherjar key", "Gungnir storm key" },
            new[] { "legend-rumours", "6 - World", "Legendary rumours", "Legendary rumours on the map", "Legendary drops outside their place" },
            new[] { "legend-effects", "6 - World", "Legendary effects", "Most legendary effects allowed", "My legendary effects", "Legendary sound volume", "Soften high pitched legendary sounds" },
            new[] { "legend-balance", "6 - World", "Legendary balance", "Legendary strength", "Legendary finisher needs growth", "Legendaries start dormant" },
            new[] { "spell-marks", "6 - World", "Spell marks", "Spell mark chance", "Spell mark damage", "Spell mark cooldown", "Spell mark barrier threshold" },
            new[] { "focus-runes", "6 - World", "Focus runes", "Focus rune runestone cost", "Enchant focus key" },
            new[] { "whetstones", "6 - World", "Whetstones", "Whetstone edge strength", "Whetstone edge length" },
            new[] { "blacksmithing", "6 - World", "Blacksmithing skill", "Blacksmithing durability at 100", "Blacksmithing repair discount at 100" },
            new[] { "enchanting", "6 - World", "Enchanting", "Enchant reroll cost", "Enchant raise cost", "Enchant curse lifting cost", "Runestone drop chance", "Enchant reroll key", "Enchant raise key", "Enchant curse lifting key", "Rune sockets", "Enchanting breaks down gear" },
            new[] { "new-places", "6 - World", "Bring new places to an old world", "New places in old worlds" },
            new[] { "world-recovery", "6 - World", "World recovery", "World recovery days", "World recovery places", "World recovery piece distance" },
            new[] { "tailwind", "10 - Sailing", "Tailwind when sailing" },
            new[] { "ship-speed", "10 - Sailing", "Ship speed multiplier", "Raft speed multiplier", "Raft turning multiplier", "Karve speed multiplier", "Karve turning multiplier", "Longship speed multiplier", "Longship turning multiplier", "Drakkar speed multiplier", "Drakkar turning multiplier", "Skiff speed multiplier", "Skiff turning multiplier" },
            new[] { "serpent-alert", "10 - Sailing", "Sea serpent alert allowed", "Sea serpent alert range", "Sea serpent alert" },
            new[] { "extra-ships", "10 - Sailing", "Extra ships and carts", "Skiff speed multiplier", "Skiff turning multiplier" },
            new[] { "sea-and-waves", "10 - Sailing", "Sea level offset", "Shore wave taper", "Wave rise limit", "Wave fall limit" },
            new[] { "build-on-ships", "10 - Sailing", "Build on ships", "Ship build limit" },
            new[] { "longship-upgrades", "10 - Sailing", "Longship upgrades", "Longship upgrade cost" },
            new[] { "surtling-boost", "10 - Sailing", "Surtling boost", "Surtling boost seconds per core", "Surtling boost strength", "Surtling boost key" },
            new[] { "ship-anchors", "10 - Sailing", "Ship anchors", "Anchor key" },
            new[] { "crafting-carts", "10 - Sailing", "Crafting carts" },
            new[] { "revive-downed", "2 - Player", "Revive downed players", "Downed duration", "Revive hold time", "Revive health", "Downed friend range", "Downed players are safe", "Downed pose", "Give up while down key" },
            new[] { "diving", "2 - Player", "Underwater diving", "Diving breath seconds", "Dive key", "See underwater while flying" },
            new[] { "items-in-water", "2 - Player", "Use items in water" },
            new[] { "weapons-in-water", "2 - Player", "Weapons in water" },
            new[] { "new-skills", "0 - Features", "New skills", "New skill strength" },
            new[] { "farming-skill", "0 - Features", "Farming skill bonuses", "New skill strength" },
            new[] { "cooking-skill", "0 - Features", "Cooking skill bonuses", "Cooking skill works the fermenter", "Food raises stamina regen", "New skill strength" },
            new[] { "ranching-skill", "0 - Features", "Ranching skill", "New skill strength" },
            new[] { "lumberjacking", "0 - Features", "Lumberjacking", "New skill strength" },
            new[] { "building-skill", "0 - Features", "Building skill", "New skill strength" },
            new[] { "tenacity-skill", "0 - Features", "Tenacity skill", "New skill strength" },
            new[] { "endurance-skill", "0 - Features", "Endurance skill", "New skill strength" },
            new[] { "vitality-skill", "0 - Features", "Vitality skill", "New skill strength" },
            new[] { "dodge-skill", "0 - Features", "Dodge skill bonuses", "Double tap to dodge" },
            new[] { "sneak-speed", "0 - Features", "Sneak speed follows skill" },
            new[] { "reliable-block", "4 - Combat", "Reliable block" },
            new[] { "exploration-skill", "0 - Features", "Exploration skill", "Exploration sight follows the weather" },
            new[] { "herbalist-skill", "0 - Features", "Herbalist skill" },
            new[] { "hunting-tracks", "6 - World", "Hunting tracks", "Hunting yield by prey level" },
            new[] { "smart-skills", "2 - Player", "Smart skill gain" },
            new[] { "professions", "0 - Features", "Professions", "Professions per player", "Profession skills", "Skill cap outside professions" },
            new[] { "skilled-carry", "2 - Player", "Carry weight from skills", "Carts pull easier with carry weight" },
            new[] { "passive-powers", "6 - World", "Passive boss powers", "Passive boss power strength", "Passive boss power burst", "Passive boss power burst seconds" },
            new[] { "every-skill", "2 - Player", "Show every skill from the start" },
            new[] { "dodge", "1 - Quality of Life", "Double tap to dodge", "Dodge key" },
            new[] { "ladders", "2 - Player", "Comfortable ladders", "Ladder climb speed" },
            new[] { "swimming", "2 - Player", "Swimming skill rewards", "Swim speed at max skill", "Swim stamina use at max skill", "Swim stamina regen at max skill", "Hop out of water" },
            new[] { "chair-guard", "2 - Player", "Chairs are no shelter" },
            new[] { "reequip-after-swim", "1 - Quality of Life", "Re-equip after swimming" },
            new[] { "smooth-regen", "2 - Player", "Smooth health regen" },
            new[] { "wake-restored", "2 - Player", "Wake up fully restored" },
            new[] { "first-person", "1 - Quality of Life", "First person view" },
            new[] { "dual-wield", "0 - Features", "Dual wielding", "Off-hand key", "Dual wield two-handed weapons", "Dual wield pickaxes", "Dual wield damage multiplier", "Dual wield stamina multiplier" },
            new[] { "flashbangs", "0 - Features", "Flashbangs", "Flashbang strength", "Flashbang daze seconds", "Flashbang dazes bosses" },
            new[] { "blast-furnace", "5 - Production", "The blast furnace takes every ore" },
            new[] { "stations", "5 - Production", "MidgardPlus stations", "MidgardPlus stations need" },
            new[] { "plant-anything", "0 - Features", "Plant anything" },
            new[] { "bulk-harvest", "5 - Production", "Bulk harvest", "Bulk harvest radius", "Bulk harvest picks" },
            new[] { "replant", "5 - Production", "Replant after harvest", "Replant toggle key" },
            new[] { "seed-bed", "5 - Production", "Seed bed" },
            new[] { "crops-anywhere", "5 - Production", "Crops grow in any biome", "Extra crop biomes" },
            new[] { "crops-room", "5 - Production", "Crops need room to be planted" },
            new[] { "tree-replant", "5 - Production", "Felled trees replant themselves", "Tree replant chance", "Tree replanting starts", "Tree replant delay" },
            new[] { "grow-timers", "1 - Quality of Life", "Show grow timers" },
            new[] { "fermenter-timer", "1 - Quality of Life", "Fermenter timer", "Fermenter timer style" },
            new[] { "smelters-chests", "5 - Production", "Smelters fill nearby chests", "Smelter chest range" },
            new[] { "infinite-fuel", "5 - Production", "Infinite fireplace fuel" },
            new[] { "obliterator-passives", "5 - Production", "Obliterator passives", "Obliterator passive items", "Obliterator shrine range", "Obliterator yield multiplier" },
            new[] { "placed-pickables", "5 - Production", "Placed pickables cannot be farmed" },
            new[] { "stone-antler-pickaxes", "0 - Features", "Stone and antler pickaxes" },
            new[] { "extra-recipes", "0 - Features", "Extra recipes", "Recipe changes" },
            new[] { "shared-chests", "0 - Features", "Shared chests" },
            new[] { "loot-chests", "0 - Features", "Loot chests per player" },
            new[] { "favourites", "9 - Crafting and inventory", "Favourite items", "Favourite item key" },
            new[] { "transmog", "9 - Crafting and inventory", "Transmog", "Transmog key", "Transmog only for allies" },
            new[] { "armour-paint", "1 - Quality of Life", "Armour painting", "Armour paint cost", "Armour paint key", "Building painting" },
            new[] { "trash", "9 - Crafting and inventory", "Trash items", "Trash item key" },
            new[] { "recycling", "9 - Crafting and inventory", "Recycling", "Recycle item key", "Recycle return", "Trash recycles" },
            new[] { "repair-all", "9 - Crafting and inventory", "Repair everything at once", "Area repair radius", "Repair when you open a workbench" },
            new[] { "craft-chests", "8 - Containers", "Craft from nearby chests", "Chest search range", "Crafting leaves in chests", "Crafting leaves per item" },
            new[] { "chests-collect", "8 - Containers", "Chests collect items on the ground", "Chest collect delay", "Chest collect range", "Chests collect only what they hold" },
            new[] { "chests-top", "8 - Containers", "Chests fill from the top" },
            new[] { "chest-snap", "8 - Containers", "Chest snap points" },
            new[] { "container-sizes", "8 - Containers", "Wood chest size", "Personal chest size", "Black metal chest size", "Barrel size", "Cart size", "Karve size", "Longship size", "Drakkar size" },
            new[] { "bigger-bag", "9 - Crafting and inventory", "Extra inventory rows", "Bag rows past 9" },
            new[] { "backpack", "9 - Crafting and inventory", "Backpack", "Biome adventure packs", "Backpack carry per level", "Backpack slot", "Show backpack on your back" },
            new[] { "leaderboard", "6 - World", "Server leaderboard", "Leaderboard key" },
            new[] { "server-controls-options", "0 - Features", "Server controls player options" },
            new[] { "lock-settings", "0 - Features", "Lock settings between updates" },
            new[] { "start-off", "0 - Features", "Settings added by updates start off" },
            new[] { "step-aside", "0 - Features", "Step aside for other mods", "Never step aside for" },
            new[] { "server-list", "6 - World", "List this server in the launcher", "Server list name", "Server list address", "Server list description" },
            new[] { "discord", "9 - Discord", "Discord webhook URL", "Post joins and leaves", "Post boss kills", "Post deaths", "Post milestones", "Post who is online every N minutes", "Discord server name" },
            new[] { "radial-menu", "1 - Quality of Life", "Radial menu page", "Radial menu extras", "Radial menu allowed methods", "Radial menu allowed settings", "Custom key actions" },
            new[] { "feature-hints", "1 - Quality of Life", "Show feature hints" },
            new[] { "guide-hint", "1 - Quality of Life", "Show the guide hint on join" },
            new[] { "death-counter", "1 - Quality of Life", "Death counter" },
            new[] { "skip-intro", "1 - Quality of Life", "Skip intro" },
            new[] { "themed-title-screen", "1 - Quality of Life", "Themed title screen" },
            new[] { "keep-achievements", "1 - Quality of Life", "Keep achievements" },
            new[] { "achievement-goals", "1 - Quality of Life", "Achievement goals", "Achievement goals key" },
            new[] { "detailed-log", "1 - Quality of Life", "Detailed log" },
            new[] { "update-news", "1 - Quality of Life", "Say what an update brought" },
            new[] { "mod-source", "1 - Quality of Life", "Say which mod added a thing" },
            new[] { "supporter-names", "0 - Features", "Supporter names" },
            new[] { "mead-line", "1 - Quality of Life", "Show the mead line" },
            new[] { "bug-smashers", "1 - Quality of Life", "Show bug smashers" },
            new[] { "admin-panel", "1 - Quality of Life", "Admin panel key", "Admin panel Steam IDs", "Admin panel remote mods", "Admin change log", "Command search key" },
            new[] { "admin-devcommands", "1 - Quality of Life", "Admin devcommands", "Admin console commands", "Admin commands turned off", "Admin commands on join", "Map cursor coordinates", "Map teleport key", "God mode extras" },
            new[] { "world-pregen", "1 - Quality of Life", "Pregen budget ms per frame" },
            new[] { "server-logs", "1 - Quality of Life", "Server logs to keep" },
            new[] { "panel-scale", "1 - Quality of Life", "Panel scale" },
            new[] { "holster", "1 - Quality of Life", "Holstered weapon positions", "Holster offset one-handed", "Holster offset two-handed", "Holster offset bow", "Holster offset shield", "Holster offset tool", "Holster offset atgeir" },
            new[] { "hover-stats", "1 - Quality of Life", "Hover stats", "Hover stats items", "Hover stats pickables", "Hover stats containers", "Hover stats top items", "Hover stats stations", "Hover stats creatures", "Hover stats build pieces" },
            new[] { "taming", "1 - Quality of Life", "Taming time multiplier", "Taming times", "Show taming progress", "Breeding limit multiplier", "Breeding times", "Show breeding status", "Animal grow up times" },
            new[] { "tame-pantry", "1 - Quality of Life", "Tames eat from nearby chests", "Tame pantry range", "Animal food attraction range" },
            new[] { "tame-any", "6 - World", "Tame any creature" },
            new[] { "tame-mercy", "1 - Quality of Life", "Tames only die to the butcher knife" },
            new[] { "tames-away", "6 - World", "Tames live on while you are away" },
            new[] { "tame-skills", "6 - World", "Tame skills", "Tame skill strength", "Tame skills pass to offspring", "Offspring inheritance share", "Tame trait mutations", "Tame window key", "Long tame skill text" },
            new[] { "tames-follow", "1 - Quality of Life", "All tames can follow", "Lead tames radius", "Lead tames key" },
            new[] { "mounts", "0 - Features", "Mounts", "Mount whistle key", "Mount stamina drain multiplier", "Fed mount stamina regen multiplier", "Mount size", "Mount growth with level", "Ride any tame big enough", "Ride any tame minimum size", "Fight from the saddle" },
            new[] { "taming-ropes", "0 - Features", "Taming ropes", "Taming rope tiers" },
            new[] { "pet-packs", "0 - Features", "Pet packs" },
            new[] { "compass", "1 - Quality of Life", "Compass", "Compass markers", "Deaths on the compass", "Compass marker range", "Compass position", "Compass scale", "Compass readout", "Compass coordinates", "Compass keeps north in the middle", "Teammate beacons" },
            new[] { "crafting-search", "1 - Quality of Life", "Crafting search", "Craft sort button" },
            new[] { "looting", "6 - World", "Looting skill", "Looting bonus at 100", "Looting on tamed animals", "Looting on wild creatures", "Looting on humanoids", "Looting knife bonus" },
            new[] { "ore-support", "1 - Quality of Life", "Show ore support", "Ore support key", "No floating ore", "Flametal ore never sinks" },
            new[] { "ore-map", "1 - Quality of Life", "Mark ore on your map", "Ore mark range", "Your own ore names" },
            new[] { "auto-pins", "1 - Quality of Life", "Auto map pins", "Auto pin berry bushes", "Auto pin mushrooms", "Auto pin thistle", "Auto pin dungeons and caves", "Auto pin portals", "Auto pin ships you leave", "Auto pin wild beehives", "Auto pin other deposits", "Auto pin range", "Auto pin spacing", "Auto pins on the compass", "Auto pin labels" },
            new[] { "character-preview", "1 - Quality of Life", "Character preview", "Character preview size", "Character preview refresh rate", "Character preview turns with drag" },
            new[] { "map-icons", "1 - Quality of Life", "Extra map icons", "Extra map icon key", "Map pin name switch" },
            new[] { "yields", "5 - Production", "Resource yield multiplier", "Pickup yield multiplier", "Creature loot multiplier", "Smelter output", "Bronze per craft", "Ore yield multiplier", "Animal loot multiplier", "Boss loot multiplier", "Found chest loot multiplier" },
            new[] { "crop-growth", "5 - Production", "Plant grow time multiplier", "Crop grow times", "Bush regrow times", "Rain speeds up crops" },
            new[] { "beehives", "5 - Production", "Beehive speed multiplier", "Beehive honey multiplier", "Beehive capacity", "Beehives speed up crops", "Beehive pollination range", "Show beehive pollination range" },
            new[] { "smoke", "5 - Production", "Fire needs open space above", "Smoke size", "Smoke passes open pieces", "Fireplace fuel duration multiplier" },
            new[] { "blast-furnace-speed", "5 - Production", "Blast furnace speed multiplier" },
            new[] { "station-capacity", "5 - Production", "Smelter ore capacity", "Smelter coal capacity", "Smelter coal per bar", "Blast furnace ore capacity", "Blast furnace coal capacity", "Blast furnace coal per bar", "Charcoal kiln wood capacity", "Eitr refinery soft tissue capacity", "Eitr refinery sap capacity", "Eitr refinery sap per eitr", "Spinning wheel flax capacity", "Windmill barley capacity", "Hot tub wood capacity" },
            new[] { "station-speed", "5 - Production", "Smelter speed multiplier", "Fermenter speed multiplier" },
            new[] { "instant-loot", "6 - World", "Instant enemy loot" },
            new[] { "durability", "9 - Crafting and inventory", "Item durability loss multiplier", "Gear breaks at zero durability", "Broken gear material return", "Repair cost" },
            new[] { "craft-amounts", "9 - Crafting and inventory", "Craft several amount", "Crafting queue amount" },
            new[] { "extra-upgrades", "9 - Crafting and inventory", "Extra upgrade levels" },
            new[] { "quick-stack", "9 - Crafting and inventory", "Quick-stack key", "Quick-stack range", "Quick-stack only with a bag or chest open", "Quick-stack takes the hotbar", "Sort key", "Sort by", "New items fill the bag from", "Store all key", "Restock key", "Restock ammo to", "Restock food and meads to", "Restock only favourites", "Storage buttons" },
            new[] { "house-chests", "8 - Containers", "House chests", "Tidy house chests key" },
            new[] { "neighbour-chests", "8 - Containers", "Chests pass items to neighbours" },
            new[] { "stacks-weight", "1 - Quality of Life", "Stack size multiplier", "Item weight multiplier", "Carry weight bonus", "Auto pickup range multiplier", "Item magnet radius", "Item magnet key", "Item magnet only pulls what you carry", "Stack size by kind", "Item weight by kind" },
            new[] { "death-losses", "1 - Quality of Life", "Skill loss on death multiplier", "Skill level floor on death", "No skill loss duration", "Corpse run duration", "Keep gear on death", "Keep food after death" },
            new[] { "skill-xp", "2 - Player", "Skill XP multiplier" },
            new[] { "base-stats", "2 - Player", "Base health bonus", "Base stamina bonus", "Base eitr bonus", "Health regen multiplier", "Stamina regen multiplier", "Eitr regen multiplier", "Stamina cost multiplier" },
            new[] { "movement", "2 - Player", "Run speed multiplier", "Path speed multiplier", "Armour never slows you", "Fall damage multiplier", "Fall damage cap" },
            new[] { "bed-rest", "2 - Player", "Sleep without setting spawn", "Sleep only in unclaimed beds" },
            new[] { "crouch", "2 - Player", "Smaller body when crouching", "Crouch height" },
            new[] { "comfort", "2 - Player", "Comfort range multiplier", "Comfort level bonus", "Rested duration multiplier" },
            new[] { "food", "2 - Player", "Food duration multiplier", "Food decay curve", "Your food runs out together" },
            new[] { "auto-eat", "2 - Player", "Auto eat", "Auto eat warning percent", "Auto eat percent", "Auto eat pauses near a workbench or on a boat" },
            new[] { "wet", "2 - Player", "Wet effect" },
            new[] { "weapon-readout", "4 - Combat", "Weapon readout", "Weapon readout position", "Weapon readout across", "Weapon readout up", "Weapon readout draw bar" },
            new[] { "archery", "4 - Combat", "Arrows follow the crosshair", "Arrow speed multiplier", "Arrow drop multiplier", "Arrow spread multiplier", "Arrow recovery chance", "Bow draw cancel key", "Walk while drawing a bow", "Hide the crosshair", "Hide the bow crosshair", "Sneak hit readout", "Arrow recovery by arrow kind", "Arrow recovery from kills", "Crosshair colour", "Bow crosshair look", "Stay crouched while drawing a bow" },
            new[] { "bow-zoom", "4 - Combat", "Bow zoom", "Bow zoom key", "Bow zoom amount", "Bow zoom while drawing", "Bow zoom hold after the shot" },
            new[] { "bowcraft", "4 - Combat", "Hunting steadies the bow", "Bow draw speed multiplier", "Bow draw stamina multiplier", "Crossbow reload speed multiplier", "Crossbow recoil multiplier", "Archery XP multiplier", "Critical arrow chance", "Critical arrow damage multiplier", "Aim trajectory allowed", "Aim trajectory", "Ammo quiver bar", "Ammo quiver key 1", "Ammo quiver key 2", "Ammo quiver key 3", "Ammo quiver key 4" },
            new[] { "bow-strength", "4 - Combat", "Bow strength", "Bow strength bonus at most", "Heavy bow skill levels" },
            new[] { "combat-balance", "4 - Combat", "Enemy damage multiplier", "Player damage multiplier", "Enemy health multiplier", "Creature star chance multiplier" },
            new[] { "combat-feel", "4 - Combat", "Shield follows weapon", "Axe combos on trees", "Keep crossbows loaded", "Slope combat help", "Arrows pass through cages and grates" },
            new[] { "forgiving-hits", "4 - Combat", "Forgiving hits", "Forgiving hits window", "Forgiving hits margin" },
            new[] { "queued-weapon-changes", "1 - Quality of Life", "Queue weapon changes", "Queued weapon change window" },
            new[] { "build-tools", "3 - Building", "Hammer, hoe and cultivator never wear out", "Hammer, hoe and cultivator cost no stamina" },
            new[] { "build-range", "3 - Building", "Build range multiplier", "Workbench range multiplier", "Workbench extension range multiplier", "Ward range multiplier", "Build in caves and crypts" },
            new[] { "ward-spawns", "6 - World", "No spawns near wards", "Ward spawn margin" },
            new[] { "weatherproof", "3 - Building", "Waterproof pieces with tar or resin", "Waterproof piece key", "Waterproofing cost", "Floors count as a roof", "Rain wear multiplier" },
            new[] { "auto-doors", "3 - Building", "Doors open as you walk up", "Auto door range", "Doors close behind you", "Auto close delay", "Double doors open together" },
            new[] { "blueprints", "3 - Building", "Blueprints", "Blueprint max pieces", "Blueprint select key", "Blueprint place key" },
            new[] { "copy-piece", "3 - Building", "Copy piece with the hammer", "Copy piece key" },
            new[] { "free-rotation", "3 - Building", "Free rotation", "Rotation step", "Tilt forward key", "Tilt back key", "Roll left key", "Roll right key", "Turn left key", "Turn right key", "Reset rotation key" },
            new[] { "item-stands", "3 - Building", "Item stands take any item" },
            new[] { "clock", "1 - Quality of Life", "Clock" },
            new[] { "lighter-graphics", "1 - Quality of Life", "Lighter graphics", "Lighter graphics shadows", "Lighter graphics grass", "Lighter graphics detail", "Lighter graphics effects", "Hide dust clouds" },
            new[] { "brightness", "1 - Quality of Life", "Night brightness", "Fog density", "Meadows brightness", "Black Forest brightness", "Swamp brightness", "Mountain brightness", "Plains brightness", "Mistlands brightness", "Ashlands brightness", "Deep North brightness", "Ocean brightness", "Hide the sky tree" },
            new[] { "day-length", "6 - World", "Day length in seconds", "Night length percent", "Seasons change daylight" },
            new[] { "network-pacing", "0 - Features", "Network queue size", "Network update rate" },
            new[] { "most-players", "0 - Features", "Most players" },
            new[] { "world-save", "6 - World", "World save interval minutes" },
            new[] { "seasons", "6 - World", "Seasons", "Days per season", "Starting season", "Seasons change crop growth", "Seasons change the weather", "Cold winters", "Seasons tint the grass", "Bushes rest in winter", "Seasons turn the trees" },
            new[] { "winter-freezing", "6 - World", "Winter freezes", "Freezing season" },
            new[] { "season-hud", "1 - Quality of Life", "Show season on the HUD", "Season position", "Season across", "Season up" },
            new[] { "stations-chests", "8 - Containers", "Stations use nearby chests", "Stations that use chests", "Quick fill stations", "Quick fill modifier", "Station chest range", "Station keeps in chests", "Station max production" },
            new[] { "sailing-view", "10 - Sailing", "Sailing zoom out", "See through sails", "First person on ships" },
            new[] { "sailing-skill", "10 - Sailing", "Sailing skill" },
            new[] { "explore-radius", "6 - World", "Explore radius on land", "Explore radius at sea" },
            new[] { "wishbone", "6 - World", "Wishbone finds", "Wishbone reach", "Wishbone target key" },
            new[] { "server-characters", "6 - World", "Server keeps characters", "Server characters start fresh" },
            new[] { "station-automation", "5 - Production", "Stations fuel themselves", "Kilns stop at charcoal", "Stations leave in chests", "Station pause key", "Station queues", "Station queue key" },
            new[] { "timed-torches", "5 - Production", "Timed torches", "Infinite oven fuel" },
            new[] { "production-timers", "1 - Quality of Life", "Production timers" },
            new[] { "compact-status", "1 - Quality of Life", "Compact status effects", "Status effect size", "Hidden status effects" },
            new[] { "weather-forecast", "1 - Quality of Life", "Weather forecast" },
            new[] { "chat-window", "1 - Quality of Life", "Better chat window", "Chat fade seconds" },
            new[] { "coloured-bars", "1 - Quality of Life", "Coloured durability bars", "Coloured food bars", "Ammo count on the hotbar" },
            new[] { "biome-notices", "1 - Quality of Life", "Biome notices" },
            new[] { "instant-inventory", "1 - Quality of Life", "Inventory opens instantly" },
            new[] { "hover-icons", "1 - Quality of Life", "Item icons on hover" },
            new[] { "build-panel", "1 - Quality of Life", "Movable build panel", "Build panel rows" },
            new[] { "item-browser", "1 - Quality of Life", "Item and recipe browser", "Item browser key", "Item browser shows only what you know" },
            new[] { "loading-tips", "1 - Quality of Life", "Loading screen tips" },
            new[] { "damage-numbers", "4 - Combat", "Damage numbers" },
            new[] { "knockback", "4 - Combat", "Knockback on players multiplier", "Knockback on creatures multiplier" },
            new[] { "fists", "4 - Combat", "Fists never hit pieces or tames" },
            new[] { "instant-equip", "2 - Player", "Instant equip weapons", "Instant equip armour", "Swap weapons while running" },
            new[] { "hide-helmet", "2 - Player", "Hide helmet allowed", "Hide your helmet", "Hide helmet key" },
            new[] { "quiet-ladders", "2 - Player", "Quiet ladders" },
            new[] { "rotation-gizmo", "3 - Building", "Rotation gizmo", "Tilt scroll modifier", "Roll scroll modifier", "Rotation step key", "Align to surface key" },
            new[] { "fence-snaps", "3 - Building", "Snap points on fences and stakes" },
            new[] { "chest-names", "8 - Containers", "Chest names", "Chest name key" },
            new[] { "hip-lantern", "0 - Features", "Hip lantern", "Hip lantern light" },
            new[] { "bright-lanterns", "0 - Features", "Bright and wisp lanterns", "Bright lantern reach" },
            new[] { "wisplight-radius", "6 - World", "Wisplight clear radius multiplier" },
            new[] { "vetrnaetr", "0 - Features", "Vetrnætr" },
            new[] { "status-follow", "1 - Quality of Life", "Status icons follow the minimap" },
            new[] { "minimap-wheel", "1 - Quality of Life", "Minimap mouse wheel zoom", "Minimap wheel modifier" },
            new[] { "radial-hud", "1 - Quality of Life", "HUD buttons on the radial menu", "Hide fame bar" },
            new[] { "locked-chests", "8 - Containers", "Locked chests", "Lock chest key" },
            new[] { "pressure-plates", "3 - Building", "Pressure plates", "Pressure plates let strangers in" },
            new[] { "lifts", "3 - Building", "Lifts" },
            new[] { "leviathans-return", "6 - World", "World recovery leviathans", "World recovery days per place", "World recovery tells players" },
            new[] { "dropped-items", "6 - World", "Dropped items vanish after", "Dropped items stay in safe places", "Dropped items tidy into chests" },
            new[] { "float-rules", "6 - World", "Items that float", "Items that sink" },
            new[] { "tree-replant-rules", "5 - Production", "Tree replant species", "Tree replant keep clear", "Tree replanting follows the seasons" },
            new[] { "server-map", "6 - World", "Server map share", "Server map shares markers", "Keep my map to myself" },
            new[] { "trader-pins", "6 - World", "Trader and start stone pins" },
            new[] { "arrival-and-pings", "6 - World", "Arrival message", "Map pings" },
            new[] { "forced-pvp", "6 - World", "Player versus player" },
            new[] { "skip-valkyrie", "1 - Quality of Life", "Skip the Valkyrie ride", "Tutorials you turned off count as read" },
            new[] { "guild-wards", "6 - World", "Guild wards" },
            new[] { "ward-guard", "6 - World", "Wards guard stations and beds", "Wards guard portals", "Wards guard crops", "Wards guard boats and carts", "Monster damage in wards" },
            new[] { "tombstone-lock", "6 - World", "Who can open a tombstone", "Tombstone lock minutes", "Tombstones only give" },
            new[] { "early-biomes", "6 - World", "Early biomes stay early", "Early biomes safe radius" },
            new[] { "tar-collector", "5 - Production", "Tar collector", "Tar collector minutes", "Collector capacity", "Collectors fill a chest beside them" },
            new[] { "feather-collector", "5 - Production", "Feather collector", "Feather collector minutes", "Collector capacity", "Collectors fill a chest beside them" },
            new[] { "guck-collector", "5 - Production", "Guck collector", "Guck collector minutes", "Collector capacity", "Collectors fill a chest beside them" },
            new[] { "more-hidden-pieces", "3 - Building", "More hidden game pieces", "Extra piece list", "Hidden game pieces need finding first" },
            new[] { "training-yard", "4 - Combat", "Training yard skill cap", "Training yard XP multiplier" },
            new[] { "spearfishing", "6 - World", "Spearfishing" },
            new[] { "ground-effects", "2 - Player", "Ground effects" },
            new[] { "smooth-saves", "6 - World", "Smooth world saves" },
            new[] { "fire-lighting", "5 - Production", "Fires need lighting" },
            new[] { "burn-any-wood", "5 - Production", "Fires burn any wood", "Refill candles" },
            new[] { "snow-lighter", "1 - Quality of Life", "Lighter graphics snow" },
            new[] { "stand-swap", "3 - Building", "Swap gear with stands", "Stand swap key" },
            new[] { "bokr", "0 - Features", "Bokr boss", "Bokr health", "Bokr damage", "Bokr size", "Bokr weak to", "Bokr shrugs off", "Bokr arrival distance", "Bokr stages", "Bokr second stage health", "Bokr third stage health", "Bokr stage damage step", "Bokr tribe", "Bokr tribe size", "Bokr tribe limit", "Bokr tribe cooldown", "Bokr shaman shield", "Bokr shaman shield strength", "Bokr eats pages", "Bokr page heal", "Bokr nova", "Bokr nova damage", "Bokr nova cooldown", "Bokr meteors", "Bokr meteor count", "Bokr meteor damage", "Bokr meteor cooldown" }
        };

        /// <summary>
        /// Names of folded groups, compared by exact case.
        /// </summary>
        private static readonly HashSet<string> Folds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Uses the same exact-case comparison as Folds, so a group name is matched the same way in
        /// both collections.
        /// </summary>
        private static readonly Dictionary<string, GameObject> FoldButtons = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        /// <summary>
        /// _shutFor records which context the Shut set was filled for. When that context changes,
        /// the set no longer applies.
        /// </summary>
        private static readonly HashSet<string> Shut = new HashSet<string>(StringComparer.Ordinal);
        private static string _shutFor = "";
        /// <summary>
        /// MoreFeatures and MoreTitles are filled at runtime, alongside the fixed SettingFeatures
        /// table. Matching entries share the same index.
        /// </summary>
        private static readonly List<string[]> MoreFeatures = new List<string[]>();
        private static readonly List<string> MoreTitles = new List<string>();
        /// <summary>
        /// Exact-case string keys, like most name lookups in this class.
        /// </summary>
        private static readonly Dictionary<string, LinkCache> LinkCaches = new Dictionary<string, LinkCache>(StringComparer.Ordinal);
        /// <summary>
        /// Matches opening and closing color, b, i and size tags, including forms with a value such
        /// as &lt;color=#fff&gt; or &lt;size=20&gt;. Other tags are left in place.
        /// RegexOptions.Compiled trades a one-off startup cost for faster repeated matches.
        /// </summary>
        private static readonly Regex RichTag = new Regex("</?(?:color|b|i|size)(?:=[^>]*)?>", RegexOptions.Compiled);
        /// <summary>
        /// Scope.All comes first so that it is the default in the scope picker order.
        /// </summary>
        private static readonly Scope[] ScopeOrder = { Scope.All, Scope.Server, Scope.Yours, Scope.Follows, Scope.Keys };
        /// <summary>
        /// Display order of setting groups. It is independent of the numbers in the config section
        /// names.
        /// </summary>
        private static readonly string[] GroupOrder = { "panel_grp_features", "panel_grp_player", "panel_grp_items", "panel_grp_building", "panel_grp_production", "panel_grp_combat", "panel_grp_companions", "panel_grp_containers", "panel_grp_sailing", "panel_grp_world", "panel_grp_display", "panel_grp_discord" };
        /// <summary>
        /// Two sections start with "9 - ", going to the items and discord groups, so lookups need
        /// the full name and not just the number. "1 - Quality of Life" is shown under the display
        /// group. A section missing from this map has no group.
        /// </summary>
        private static readonly Dictionary<string, string> GroupOfSection = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "0 - Features", "panel_grp_features" },
            { "1 - Quality of Life", "panel_grp_display" },
            { "2 - Player", "panel_grp_player" },
            { "3 - Building", "panel_grp_building" },
            { "4 - Combat", "panel_grp_combat" },
            { "5 - Production", "panel_grp_production" },
            { "6 - World", "panel_grp_world" },
            { "7 - Companions", "panel_grp_companions" },
            { "8 - Containers", "panel_grp_containers" },
            { "9 - Crafting and inventory", "panel_grp_items" },
            { "9 - Discord", "panel_grp_discord" },
            { "10 - Sailing", "panel_grp_sailing" }
        };
        /// <summary>
        /// Settings shown in the simple view. Unlike most sets here, matching ignores case.
        /// </summary>
        private static readonly HashSet<string> SimpleKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Stack size multiplier", "Item weight multiplier", "Carry weight bonus", "Day length in seconds", "Portals carry everything",
            "Skill loss on death multiplier", "Skill XP multiplier", "Resource yield multiplier", "Smelter output", "Smelter speed multiplier",
            "Plant grow time multiplier", "Item durability loss multiplier", "Food duration multiplier", "Stamina cost multiplier", "Craft from nearby chests",
            "Extra inventory rows", "Quick-stack key", "Sort key", "Enemy health multiplier", "Enemy damage multiplier",
            "Free building", "Structural support multiplier", "Workbench range multiplier", "Companions", "Reinforced chest",
            "Extra recipes", "Tiered portals", "Glass and round pieces", "Dual wielding", "Flashbangs",
            "Saga stones", "Plant anything", "Shared chests", "World finds", "Supporter names",
            "New skills", "Excavation", "Flowing water", "Waterfalls", "Lock settings between updates",
            "Admin panel Steam IDs"
        };
        /// <summary>
        /// Starts at Scope.All, the value ScopeOrder lists first, so the stored choice and the
        /// first entry of the picker order agree.
        /// </summary>
        private static Scope _scope = Scope.All;
        /// <summary>
        /// Index 0 is the "all" key, but _category starts at "admin_cat_creatures", index 1.
        /// </summary>
        private static readonly string[] Categories = { "admin_cat_all", "admin_cat_creatures", "admin_cat_bosses", "admin_cat_items", "admin_cat_pieces", "admin_cat_effects", "admin_cat_other" };
        /// <summary>
        /// Six sort keys for items. SpawnSorts reuses admin_sort_name and admin_sort_recent, so
        /// those two labels come from the same localisation entries in both lists.
        /// </summary>
        private static readonly string[] ItemSorts = { "admin_sort_name", "admin_sort_type", "admin_sort_weight", "admin_sort_stack", "admin_sort_quality", "admin_sort_recent" };
        private static readonly string[] SpawnSorts = { "admin_sort_name", "admin_sort_prefab", "admin_sort_recent" };
        /// <summary>
        /// Exact-case like VanillaItems. Prefab names and item names are kept in two sets, so a
        /// name can be in one and not the other.
        /// </summary>
        private static readonly HashSet<string> VanillaPrefabs = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Opens on creatures, not "admin_cat_all". The value must be one of the Categories keys.
        /// </summary>
        private static string _category = "admin_cat_creatures";
        /// <summary>
        /// Uses the same "All mods" literal as _origin but is its own field, so the spawn list and
        /// the item list keep separate origin choices.
        /// </summary>
        private static string _spawnOrigin = "All mods";
        /// <summary>
        /// Starts at a key ending in "all", unlike the plain-text "All mods" literal beside it.
        /// </summary>
        private static string _faction = "admin_faction_all";
        /// <summary>
        /// Amount and level are raw input text and must be parsed before a spawn. Both start at
        /// "1".
        /// </summary>
        private static string _spawnAmount = "1";
        private static string _spawnLevel = "1";
        /// <summary>
        /// These read private fields of the game classes by name. If a game update renames a field,
        /// the reference built here no longer finds it.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnvMan, List<EnvSetup>> WeatherList = SafeAccess.FieldRef<EnvMan, List<EnvSetup>>("m_environments");
        /// <summary>
        /// Holds the name of the environment currently forced on the world, the one "env" sets and
        /// "resetenv" clears.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnvMan, string> WeatherHeld = SafeAccess.FieldRef<EnvMan, string>("m_debugEnv");
        /// <summary>
        /// Reads m_name from an EnvSetup, such as the entries of WeatherList. The "env" command in
        /// Groups takes a name of this kind, as in "env Clear".
        /// </summary>
        private static readonly AccessTools.FieldRef<EnvSetup, string> WeatherName = SafeAccess.FieldRef<EnvSetup, string>("m_name");
        /// <summary>
        /// The wind range of a weather entry is kept as two separate minimum and maximum fields.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnvSetup, float> WeatherWindLow = SafeAccess.FieldRef<EnvSetup, float>("m_windMin");
        private static readonly AccessTools.FieldRef<EnvSetup, float> WeatherWindHigh = SafeAccess.FieldRef<EnvSetup, float>("m_windMax");
    }
}
