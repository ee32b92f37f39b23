/*
 * Binds the world settings: villages with their growth and tiers, factions and diplomacy, sieges
 * and raids, the cinematic boss fights, the Mosskin's music and new places in old worlds. Each
 * value lands in a static field of its content class. Switches and ranges go through the plugin's
 * Bind and Range helpers under the world or features section, and only the war horn key is bound
 * straight on Config, with an empty default. Saved values are found by section and key, so
 * renaming either leaves the old value behind.
 */
using BepInEx.Configuration;
using MidgardPlus.Content;
using UnityEngine;

namespace MidgardPlus
{
    public partial class Plugin
    {
        /// <summary>
        /// Binds the settings of the world: the villages and their growth and tiers, the settlement sieges,
        /// the cinematic boss fights, the Mosskin's music and the places put into old worlds.
        /// </summary>
        private void BindWorld()
        {
            Village.Enabled = Bind(SecWorld, "Village", false, "Villages of the Hearthguard stand in the world, each with a trader, its folk and a banner. New land gets them; an old world gets them in land nobody has walked yet. This is a server setting.");
            // Defaults to on, unlike the Village switch above, and takes a trailing true that the
            // other village entries do not pass.
            Village.NearTheStart = Bind(SecWorld, "Village near the start", true, "A first village stands in the meadows not far from where every player starts. Only land made after it is turned on gets it. This is a server setting.", true);
            // A percentage of the usual village count from 0 to 200, so 50 halves it and 200
            // doubles it.
            Village.Rarity = Range(SecWorld, "Village rarity", 100, 0, 200, "How many villages new land gets, in percent of the usual count. 0 places none. This is a server setting.");
            VillageLife.Growth = Bind(SecWorld, "Village growth", false, "Villages grow. Every few days a village has stood it gains a level, up to five, and puts up the buildings, tables, banners and folk of each level the first time someone comes near. Trading at a village helps it along. This is a server setting.");
            // Days per level, from 1 to 30; at the default of 3, four level-ups take 12 days.
            VillageLife.GrowthDays = Range(SecWorld, "Village growth days", 3, 1, 30, "How many days a village takes to grow one level. This is a server setting.");
            VillageTiers.Enabled = Bind(SecWorld, "Village tiers", false, "Villages come as hamlets, villages, towns and strongholds by how dangerous their land is: bigger ones in wilder land, with harder sieges and better loot, a watchtower or a dock, and a walled stronghold whose gate shuts for an assault. Only land made after it is turned on gets the new kinds. This is a server setting.");

            // The faction entries are separate switches even where their descriptions lean on each
            // other, as oaths do on the settlement assaults below.
            Oaths.Enabled = Bind(SecWorld, "Faction oaths", false, "Players may swear an oath to a faction at its villages: the sworn fight for their side's villages and can sound the war horn at another's. This is a server setting.");
            Factions.Enabled = Bind(SecWorld, "NPC factions", false, "The factions of the world take the field: the Hearthguard in their villages and the Ashen Host that raids them. This is a server setting.");
            Factions.FameEnabled = Bind(SecWorld, "Faction fame", false, "Fighting for a faction earns fame, reputation and standing with it. This is a server setting.");
            FactionBook.More = Bind(SecWorld, "More factions", false, "The newer factions take part too: the Ulfhednar, the Saekonungar and the fifth. This is a server setting.");
            FactionWar.Enabled = Bind(SecWorld, "Factions raid each other", false, "A faction threatening a village sends its riders against it, at most once a day while someone opposed to them stands in it; the Ulfhednar come only at night. Hold the village and the threat is lifted. This is a server setting.");
            Diplomacy.Enabled = Bind(SecWorld, "Faction diplomacy", false, "Treaties with the factions: up to two tributes of coins a day raise your standing, and for standing enough a faction signs a trade agreement (lower prices) or a pact (its fighters leave you be). Strike one of them down under a pact and it is war. This is a server setting.");
            Sieges.Enabled = Bind("0 - Features", "Upgraded sieges", false, "The mod's sieges: raids on bases and villages come in waves with their own foes and rewards. This is a server setting.");
            SettlementSiege.Assaults = Bind("0 - Features", "Settlement assaults", false, "A player sworn to a side can sound the war horn at a village held by another, and the village's defenders come out in three waves. Win and the village is taken for your side. This is a server setting.");
            // Minutes between 5 and 1440, and 1440 minutes is 24 hours, so a village rests at most
            // a full day.
            SettlementSiege.CooldownMinutes = Range("0 - Features", "Settlement assault cooldown minutes", 60, 5, 1440, "How long a village rests after the war horn was sounded at it before it can be assaulted again. This is a server setting.");
            // A percentage of villages from 0 to 100; at the default of 25, about one village in
            // four starts fallen, never counting the first village.
            SettlementSiege.AshenShare = Range("0 - Features", "Villages held by the Ashen Host", 25, 0, 100, "The share of villages, in percent, that start fallen to the Ashen Host, for the sworn to take back. Only while settlement assaults are on. The first village never starts fallen. This is a server setting.");
            SettlementSiege.Raids = Bind("0 - Features", "Village raids", false, "Raiders of the Ashen Host come for a village of the Hearthguard while someone stands in it, at most once a day. Hold it and it grows; lose it and it falls back a level. This is a server setting.");
            // A daily roll in percent for each occupied village; the default of 10 brings a raid
            // about one day in ten to a village that has someone in it every day.
            SettlementSiege.RaidChance = Range("0 - Features", "Village raid chance", 10, 0, 100, "The chance in percent, rolled once a day for each village with someone in it, that a raid comes. This is a server setting.");
            // Left empty by default, so no horn key works until a player sets one.
            SettlementSiege.HornKey = Config.Bind("0 - Features", "War horn key", new KeyboardShortcut(KeyCode.None), "War horn key. Sounds the war horn at the village you stand in. Empty turns the key off.");

            // The master switch for the cinematic fights; the entries after it all default to on
            // except slow motion, and each turns off one part of the show.
            BossDirector.Enabled = Bind("0 - Features", "Cinematic boss fights", false, "The mod's bosses fight as a show: an intro, set pieces between their stages, super moves and a death scene. This is a server setting.");
            BossDirector.Intro = Bind("0 - Features", "Cinematic boss intro", true, "A boss's arrival is shown with its name and a camera pull-in. This is a server setting.");
            BossDirector.Music = Bind("0 - Features", "Cinematic boss music", true, "A boss fight has its own music. This is a server setting.");
            BossDirector.Arena = Bind("0 - Features", "Cinematic boss arena", true, "A boss fight is held in a ring the boss does not leave. This is a server setting.");
            // The percentage of health regained between stages, from 0 to 100; the default of 0
            // gives none.
            BossDirector.ArenaHealing = Range("0 - Features", "Cinematic arena healing", 0f, 0f, 100f, "How much health a player in the arena regains between a boss's stages, in percent. This is a server setting.");
            BossDirector.SetPieces = Bind("0 - Features", "Cinematic boss stage set pieces", true, "A boss's second and third stages open with a set piece, during which it cannot be hurt. This is a server setting.");
            BossDirector.Supers = Bind("0 - Features", "Cinematic boss super moves", true, "Bosses strike with super moves shown as a ring on the ground first. This is a server setting.");
            // A multiplier on the super moves' damage, from a quarter to three times, with 1
            // leaving it as it is.
            BossDirector.SuperDamage = Range("0 - Features", "Cinematic super move damage", 1f, 0.25f, 3f, "How hard the super moves hit, as a multiplier. This is a server setting.");
            BossDirector.Ambient = Bind("0 - Features", "Cinematic boss ambient magic", true, "Light and motes of magic hang round a boss fight. This is a server setting.");
            BossDirector.Deaths = Bind("0 - Features", "Cinematic boss deaths", true, "A boss dies with a death scene. This is a server setting.");
            BossDirector.SlowMotion = Bind("0 - Features", "Cinematic slow motion", false, "The killing blow on a boss slows time for a moment. This is a server setting.");

            // Defaults to on, while the Mosskin boss switch itself defaults to off.
            MosskinMusic.Enabled = Bind("0 - Features", "Mosskin music", true, "The Mosskin brings his own music: a fight track near him. This is a server setting.");
            // Off by default; by its description, the places are added once, by whoever hosts the
            // world, and only in land nobody has walked yet.
            OldWorlds.Enabled = Bind(SecWorld, "Old worlds get new places", false, "A world made before this mod gets its villages and other new places in land nobody has walked yet, once, by whoever hosts it. This is a server setting.");
        }
    }
}
