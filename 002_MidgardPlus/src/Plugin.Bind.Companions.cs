/*
 * Binds the settings of companion levels, work, unstuck moves, talk and gear, of tame skills and
 * the tame window, and of mounts and barracks, each to a static field in Content. Most go through
 * Bind or Range and are described as server settings. The tame window's key and text length go
 * through Config.Bind and belong to the player. Every switch here defaults to off.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace MidgardPlus
{
    public partial class Plugin
    {
        /// <summary>The companions', tame window's and mounts' settings that the start does not bind elsewhere.</summary>
        private void BindCompanions()
        {
            // Sections differ across this method: levels and talk sit under "7 - Companions", the
            // tame settings under "6 - World", and the rest under "0 - Features".
            Content.CompanionLevels.Enabled = Bind("7 - Companions", "Companion levels", false, "Companion levels. Companions earn experience from their work and meals and rise in level: each level gives them 5 % more health, a point of health back every 4 seconds, and 5 % quicker work and swings. This is a server setting.");
            Content.CompanionLevels.XpMultiplier = Range("7 - Companions", "Companion XP multiplier", 1f, 0.1f, 10f, "Companion XP multiplier. How much faster companions earn experience. 1 is the normal pace. This is a server setting.");
            // This is an int Range, so the level cap takes whole numbers only, from 1 to 100, with
            // 10 as the default.
            Content.CompanionLevels.MaxLevel = Range("7 - Companions", "Companion max level", 10, 1, 100, "Companion max level. The highest level a companion reaches. This is a server setting.");
            // This is a share, from 0 to 1, of the progress toward the next level. At 0.5, a
            // companion 200 XP into its level loses 100, and at the default of 0 it loses nothing.
            Content.CompanionLevels.DeathXpLoss = Range("7 - Companions", "Companion death XP loss", 0f, 0f, 1f, "Companion death XP loss. The share of the experience toward its next level that a companion loses when it dies. 0 loses none. This is a server setting.");
            Content.CompanionLevels.KeepGear = Bind("0 - Features", "Companions keep their gear", false, "Companions keep their gear. A companion that dies drops nothing: what its bag held and the gear it was given are kept for you, and the next companion your horn of its kind calls has them back in its bag. This is a server setting.");
            Content.CompanionWork.StackSetting = Bind("0 - Features", "Gatherers stack onto matching chests", false, "Gatherers stack onto matching chests. A gatherer with a full bag first takes what it carries to chests that already hold the same things, up to four trips, before it fills any chest with room. This is a server setting.");
            Content.CompanionUnstuck.Setting = Bind("0 - Features", "Companions get unstuck", false, "Companions get unstuck. A companion that wants to walk on but has not moved for three seconds steps aside, one side and then the other; still stuck, it is moved beside you when it was following you. Never while it guards a post. This is a server setting.");
            Content.CompanionVoice.Talk = Bind("7 - Companions", "Companion talk", false, "Companion talk. Companions remark on what they do: a fight, a new job, running from danger. This is a server setting.");
            Content.CompanionGear.Setting = Bind("0 - Features", "Companion gear", false, "Companion gear. A weapon or shield put in a companion's bag goes in its hand and is worn again after a reload, and the Gear button of the barracks opens the window of what your companion wears and what you carry that would fit it. This is a server setting.");
            Content.TameSkills.Enabled = Bind("6 - World", "Tame skills", false, "Tame skills. A creature tamed while this is on rolls five skills - vitality, strength, swiftness, endurance, toughness - that the tame window shows; strength lets a mount carry more. This is a server setting.");
            // By its text, 0 makes a skill at 100 add nothing, and 2 makes it add twice the base.
            Content.TameSkills.Strength = Range("6 - World", "Tame skill strength", 0.5f, 0f, 2f, "Tame skill strength. What a skill at 100 adds: 0.5 is half again. This is a server setting.");
            // Config.Bind stores this in the player's own BepInEx config under its section and
            // key. KeyCode.None leaves the key unset until the player picks one.
            Content.TameWindow.Key = Config.Bind("6 - World", "Tame window key", new KeyboardShortcut(KeyCode.None), "Tame window key. Opens the window of the tame you point at or ride. Empty turns the key off.");
            Content.TameWindow.LongText = Config.Bind("6 - World", "Long tame skill text", false, "Long tame skill text. The tame window says in full what each skill does.");
            Content.MountsFight.Setting = Bind("0 - Features", "Fight from the saddle", false, "Fight from the saddle. While riding, the attack key is yours and the mount does not bite. This is a server setting.");
            // Mount growth with level, below, only acts while this is on.
            Content.MountSize.Setting = Bind("0 - Features", "Mount size", false, "Mount size. A saddled mount stands bigger, by its kind (a wolf half again), so a rider fits on it. This is a server setting.");
            Content.MountSize.Growth = Bind("0 - Features", "Mount growth with level", false, "Mount growth with level. With Mount size on, a mount grows a little more at each riding level. This is a server setting.");
            Content.MountsBySize.Setting = Bind("0 - Features", "Ride any tame big enough", false, "Ride any tame big enough. A tame of a kind MidgardPlus does not saddle takes the wolf saddle when it is tall enough. This is a server setting.");
            // This is the height, in metres, that Ride any tame big enough measures a tame
            // against, with 1.5 as the default.
            Content.MountsBySize.MinSize = Range("0 - Features", "Ride any tame minimum size", 1.5f, 0f, 10f, "Ride any tame minimum size. How tall, in metres, a tame must stand to take a saddle. This is a server setting.");
            // This multiplies the drain: at 2 a running mount lasts half as long, and values from
            // 0.1 to 5 are allowed.
            Content.Mounts.StaminaDrain = Range("0 - Features", "Mount stamina drain multiplier", 1f, 0.1f, 5f, "Mount stamina drain multiplier. How fast a ridden mount tires at a run or swimming: 2 is twice as fast, 0.5 half as fast. This is a server setting.");
            Content.CompanionBarracks.Needed = Bind("0 - Features", "Companions need a barracks", false, "Companions need a barracks. A horn calls a companion only while the barracks you built have room for it: each Companion barracks houses Companions per barracks of yours. Off, no barracks is needed, and the barracks only gives orders. This is a server setting.");
            // Read only while Companions need a barracks is on. At the default of 3, two barracks
            // that a player built house 6 companions.
            Content.CompanionBarracks.PerHouse = Range("0 - Features", "Companions per barracks", 3, 1, 20, "Companions per barracks. How many companions each barracks you built houses, with Companions need a barracks on. This is a server setting.");
            // Only fed mounts take this multiplier, and a hungry mount regains stamina at its own
            // pace whatever the value.
            Content.Mounts.FedRegen = Range("0 - Features", "Fed mount stamina regen multiplier", 1f, 0.1f, 5f, "Fed mount stamina regen multiplier. How fast a fed mount gets its stamina back: 2 is twice as fast. A hungry mount keeps its own slow pace. This is a server setting.");
        }
    }
}
