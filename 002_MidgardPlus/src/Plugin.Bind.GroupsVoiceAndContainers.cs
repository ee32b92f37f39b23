/*
 * Binds the settings of flashbangs, parties, guilds, proximity voice, hoe size, the Hearthguard,
 * crafting carts, crafting search, floating items and container sizes, each to a static field of
 * its class. Server settings go through Bind or Range. The player's own voice choices and the hoe
 * size key go through Config.Bind. The eight container sizes share one text suffix, built once in
 * size.
 */
using BepInEx.Configuration;
using MidgardPlus.Content;
using UnityEngine;

namespace MidgardPlus
{
    public partial class Plugin
    {
        /// <summary>
        /// Binds the settings of the classes that nothing else binds: parties, guilds and factions,
        /// proximity voice, flashbangs, what floats, the container sizes and how long the Hearthguard hold a strike.
        /// </summary>
        private void BindGroupsVoiceAndContainers()
        {
            Flashbang.Enabled = Bind("0 - Features", "Flashbangs", false, "Adds the flashbang, a bomb you throw that hurts no one: where it lands it goes off in a blinding flash that dazes every creature close by, so it stands still and loses track of you for a few seconds. Off, flashbangs that are thrown land as duds. This is a server setting.");
            // 1 is the base reach of 8 metres and 2 doubles it, within bounds of 0.25 to 3.
            Flashbang.Strength = Range("0 - Features", "Flashbang strength", 1f, 0.25f, 3f, "How far the flash reaches: 1 dazes everything within 8 metres, 2 within 16. This is a server setting.");
            // 0 is allowed, so the flash can daze for no time at all.
            Flashbang.DazeSeconds = Range("0 - Features", "Flashbang daze seconds", 5f, 0f, 30f, "How many seconds a creature caught in the flash stays dazed. This is a server setting.");
            Flashbang.DazesBosses = Bind("0 - Features", "Flashbang dazes bosses", false, "On, bosses are dazed by the flash like any other creature. Off, they shrug it off. This is a server setting.");
            // Parties, guilds, voice and the Hearthguard sit under SecWorld, the hoe settings
            // under SecBuild, and the container sizes under "8 - Containers".
            Parties.Enabled = Bind(SecWorld, "Parties", false, "Players can form a party with /party invite name, /party accept, /party leave and /party kick name; /party shows who is in yours. This is a server setting.");
            // This is an int Range: parties hold 2 to 10 players, 5 by default.
            Parties.SizeLimit = Range(SecWorld, "Party size limit", 5, 2, 10, "The most players one party holds. This is a server setting.");
            Parties.ShareWards = Bind(SecWorld, "Party members share wards", false, "A ward lets in the party of the player who built it, unless they keep it to themselves with the ward's access key. This is a server setting.");
            Parties.NoFriendlyFire = Bind(SecWorld, "No friendly fire in parties", false, "Players in one party cannot hurt each other. This is a server setting.");
            // Map visibility is tied to parties only, and guilds here have no such switch.
            Parties.ForceMapVisibility = Bind(SecWorld, "Force map visibility", false, "Party members always see each other on the map. This is a server setting.");
            Guilds.Enabled = Bind(SecWorld, "Guilds", false, "Players can found lasting guilds with ranks: /guild create name, /guild invite name, /guild accept, /guild leave, /guild kick name, /guild promote name and /guild demote name; /guild shows who is in yours. Officers and the leader invite. This is a server setting.");
            // Guilds allow 2 to 100 members, 20 by default, well above the party cap of 10.
            Guilds.SizeLimit = Range(SecWorld, "Guild size limit", 20, 2, 100, "The most players one guild holds. This is a server setting.");
            Guilds.ShareWards = Bind(SecWorld, "Guild members share wards", false, "A ward lets in every member of its builder's guild. This is a server setting.");
            Guilds.NoFriendlyFire = Bind(SecWorld, "No friendly fire in guilds", false, "Players in one guild cannot hurt each other. This is a server setting.");
            // These two group switches sit on Guilds but, by their text, act on parties, and they
            // apply even with Party members share wards off.
            Guilds.GroupShareWards = Bind(SecWorld, "Group members share wards", false, "A ward lets in its builder's group (party) even with Party members share wards off. This is a server setting.");
            Guilds.GroupNoFriendlyFire = Bind(SecWorld, "No friendly fire in groups", false, "Players in one group (party) cannot hurt each other. This is a server setting.");
            ProximityVoice.Enabled = Bind(SecWorld, "Proximity voice", false, "Players near each other hear each other talk through their microphones, louder the closer they stand, with a mark over whoever is talking. This is a server setting.");
            ProximityVoice.Range = Range(SecWorld, "Voice range", 30f, 5f, 200f, "How far a voice carries, in metres. This is a server setting.");
            // By its text, with this on no voice is passed on at all, whatever each player sets
            // below.
            ProximityVoice.ServerMuted = Bind(SecWorld, "Voice muted on the server", false, "The server passes no voice on, so nobody hears anybody. This is a server setting.");
            // From here on the voice settings use Config.Bind, so they live in each player's own
            // config, and the description says none is sent to the server.
            ProximityVoice.UseMicrophone = Config.Bind(SecQoL, "Voice use my microphone", false, "Your microphone is heard by the players near you. It is yours alone and never sent to the server as a setting.");
            // V is the default push-to-talk key. With Voice activation on, speech that is loud
            // enough is sent without it.
            ProximityVoice.PushToTalk = Config.Bind(SecQoL, "Voice push to talk key", new KeyboardShortcut(KeyCode.V), "Hold it to talk. Empty turns the key off.");
            ProximityVoice.Activation = Config.Bind(SecQoL, "Voice activation", false, "You are heard whenever you speak up, without the key, once your voice is louder than Voice activation level.");
            // A ConfigDescription with an AcceptableValueRange has BepInEx keep the value within 0
            // to 1. Gain and volume below get 0 to 10 and 0 to 2 the same way.
            ProximityVoice.ActivationLevel = Config.Bind(SecQoL, "Voice activation level", 0.05f, new ConfigDescription("How loud you must be for voice activation, from 0 (anything) to 1.", new AcceptableValueRange<float>(0f, 1f)));
            ProximityVoice.Device = Config.Bind(SecQoL, "Voice microphone device", "", "The microphone to use, by name. Empty uses the machine's default one.");
            ProximityVoice.Gain = Config.Bind(SecQoL, "Voice microphone gain", 1f, new ConfigDescription("How much your microphone is turned up before it is sent.", new AcceptableValueRange<float>(0f, 10f)));
            ProximityVoice.AutoGain = Config.Bind(SecQoL, "Voice auto gain", false, "Your voice is evened out: a quiet microphone is turned up and a loud one down.");
            ProximityVoice.Volume = Config.Bind(SecQoL, "Voice volume", 1f, new ConfigDescription("How loud you hear the others.", new AcceptableValueRange<float>(0f, 2f)));
            ProximityVoice.MutedPlayers = Config.Bind(SecQoL, "Voice muted players", "", "Players you do not want to hear, by name, split with commas.");
            // Entries are name=volume pairs split with commas: a player set to 0.5 is heard at
            // half loudness, and one set to 2 at twice.
            ProximityVoice.PlayerVolumes = Config.Bind(SecQoL, "Voice player volumes", "", "A volume of your own for some players, like Alice=0.5, Bob=2.");
            ProximityVoice.HearSelf = Config.Bind(SecQoL, "Hear my own voice", false, "You hear your own voice back as the others hear it.");
            HoeSize.RadiusMultiplier = Range(SecBuild, "Hoe radius multiplier", 1f, 0.5f, 4f, "How wide the hoe's and the cultivator's strokes are: 2 is twice as wide. This is a server setting.");
            // Wheel steps of a quarter between half and four times match the 0.5 to 4 bounds of
            // the radius multiplier above.
            HoeSize.Scroll = Bind(SecBuild, "Scroll to size the hoe and cultivator", false, "With a hoe or cultivator stroke in hand, the mouse wheel makes it larger or smaller, a quarter at a time, from half to four times its size. This is a server setting.");
            // With KeyCode.None here, the wheel sizes the stroke without a held key.
            HoeSize.SizeKey = Config.Bind(SecBuild, "Hoe and cultivator size key", new KeyboardShortcut(KeyCode.LeftAlt), "Hold it while turning the wheel to size the stroke. Empty lets the wheel size it on its own.");
            // The time runs from 0 to 120 minutes, 10 by default.
            Factions.ForgiveMinutes = Range(SecWorld, "Hearthguard forgive minutes", 10f, 0f, 120f, "How long the Hearthguard turn on a player who struck one of them, in minutes. This is a server setting.");
            // Crafting carts is the only setting here in section "10 - Sailing".
            CraftingCarts.Enabled = Bind("10 - Sailing", "Crafting carts", false, "While you pull a cart, crafting and building take what they need from its load as well as from your bag. This is a server setting.");
            CraftSearch.Enabled = Bind(SecQoL, "Crafting search", false, "A search box over the recipe list at every station: type part of an item's name and only the recipes that make it are listed. This is a server setting.");
            FloatRules.Everything = Bind(SecWorld, "Everything floats", false, "Every item you drop floats on water, so nothing is lost at sea. Items that sink still sink. Read when an item is dropped. This is a server setting.");
            // One suffix is shared by all eight container texts below. 8x4 means 8 columns by 4
            // rows, 32 slots, and 32x32, the largest, gives 1024.
            string size = " Write it as columns x rows, like 8x4; each runs from 1 to 32. Empty keeps the game's own size. Read when the container is built or loaded. This is a server setting.";
            // An empty string as the default keeps each container at the game's size until a size
            // is written.
            ContainerSizes.WoodChest = Bind("8 - Containers", "Wood chest size", "", "How many slots a wood chest holds." + size);
            ContainerSizes.PersonalChest = Bind("8 - Containers", "Personal chest size", "", "How many slots a personal chest holds." + size);
            ContainerSizes.BlackMetalChest = Bind("8 - Containers", "Black metal chest size", "", "How many slots a black metal chest holds." + size);
            ContainerSizes.Barrel = Bind("8 - Containers", "Barrel size", "", "How many slots a barrel holds." + size);
            ContainerSizes.Cart = Bind("8 - Containers", "Cart size", "", "How many slots a cart holds." + size);
            ContainerSizes.Karve = Bind("8 - Containers", "Karve size", "", "How many slots a karve holds." + size);
            ContainerSizes.Longship = Bind("8 - Containers", "Longship size", "", "How many slots a longship holds." + size);
            ContainerSizes.Drakkar = Bind("8 - Containers", "Drakkar size", "", "How many slots a drakkar holds." + size);
        }
    }
}
