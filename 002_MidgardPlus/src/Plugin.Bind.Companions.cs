using BepInEx.Configuration;
using UnityEngine;

namespace MidgardPlus
{
    public partial class Plugin
    {
        /// <summary>The companions', tame window's and mounts' settings that the start does not bind elsewhere.</summary>
        private void BindCompanions()
        {
            Content.CompanionLevels.Enabled = Bind("7 - Companions", "Companion levels", false, "Companion levels. Companions earn experience from their work and meals and rise in level: each level gives them 5 % more health, a point of health back every 4 seconds, and 5 % quicker work and swings. This is a server setting.");
            Content.CompanionLevels.XpMultiplier = Range("7 - Companions", "Companion XP multiplier", 1f, 0.1f, 10f, "Companion XP multiplier. How much faster companions earn experience. 1 is the normal pace. This is a server setting.");
            Content.CompanionLevels.MaxLevel = Range("7 - Companions", "Companion max level", 10, 1, 100, "Companion max level. The highest level a companion reaches. This is a server setting.");
            Content.CompanionLevels.DeathXpLoss = Range("7 - Companions", "Companion death XP loss", 0f, 0f, 1f, "Companion death XP loss. The share of the experience toward its next level that a companion loses when it dies. 0 loses none. This is a server setting.");
            Content.CompanionLevels.KeepGear = Bind("0 - Features", "Companions keep their gear", false, "Companions keep their gear. A companion that dies keeps what it wore instead of dropping it. This is a server setting.");
            Content.CompanionWork.StackSetting = Bind("0 - Features", "Gatherers stack onto matching chests", false, "Gatherers stack onto matching chests. A gatherer with a full bag first takes what it carries to chests that already hold the same things, up to four trips, before it fills any chest with room. This is a server setting.");
            Content.CompanionUnstuck.Setting = Bind("0 - Features", "Companions get unstuck", false, "Companions get unstuck. A companion that wants to walk on but has not moved for three seconds steps aside, one side and then the other; still stuck, it is moved beside you when it was following you. Never while it guards a post. This is a server setting.");
            Content.CompanionVoice.Talk = Bind("7 - Companions", "Companion talk", false, "Companion talk. Companions remark on what they do: a fight, a new job, running from danger. This is a server setting.");
            Content.TameWindow.Key = Config.Bind("6 - World", "Tame window key", new KeyboardShortcut(KeyCode.None), "Tame window key. Opens the window of the tame you point at or ride. Empty turns the key off.");
            Content.TameWindow.LongText = Config.Bind("6 - World", "Long tame skill text", false, "Long tame skill text. The tame window says in full what each skill does.");
            Content.Mounts.StaminaDrain = Range("0 - Features", "Mount stamina drain multiplier", 1f, 0.1f, 5f, "Mount stamina drain multiplier. How fast a ridden mount tires. This is a server setting.");
            Content.Mounts.FedRegen = Range("0 - Features", "Fed mount stamina regen multiplier", 1f, 0.1f, 5f, "Fed mount stamina regen multiplier. How fast a fed mount gets its stamina back. This is a server setting.");
        }
    }
}
