/*
 * Binds the dual-wield switches, off-hand key and multipliers, then the world grid's switch,
 * spacings and key. Each goes to a static field of DualWield or WorldGrid, and both features start
 * off.
 */
using BepInEx.Configuration;
using MidgardPlus.Content;
using UnityEngine;

namespace MidgardPlus
{
    public partial class Plugin
    {
        /// <summary>Binds the settings of dual wielding and the world grid.</summary>
        private void BindDualWieldAndGrid()
        {
            DualWield.Enabled = Bind("0 - Features", "Dual wielding", false, "Hold the off-hand key while equipping a one-handed weapon, with a weapon already in your right hand, and it goes to your left hand; your swings then alternate between the hands. This is a server setting.");
            // This is a player's own key, bound through Config.Bind. LeftAlt is also the default
            // of the admin map teleport key and the hoe size key.
            DualWield.OffHandKey = Config.Bind("0 - Features", "Off-hand key", new KeyboardShortcut(KeyCode.LeftAlt), "Hold it while equipping a weapon to put it in the left hand.");
            DualWield.TwoHanded = Bind("0 - Features", "Dual wield two-handed weapons", false, "Two-handed weapons can be dual wielded too. This is a server setting.");
            DualWield.Pickaxes = Bind("0 - Features", "Dual wield pickaxes", false, "Pickaxes can be dual wielded too. This is a server setting.");
            // 1 leaves the swing as it is, and the bounds allow anything from a tenth to three
            // times.
            DualWield.DamageMultiplier = Range("0 - Features", "Dual wield damage multiplier", 1f, 0.1f, 3f, "How hard a swing hits while dual wielding: 0.8 is a fifth less. This is a server setting.");
            DualWield.StaminaMultiplier = Range("0 - Features", "Dual wield stamina multiplier", 1f, 0.1f, 3f, "How much stamina a swing costs while dual wielding: 0.8 is a fifth less. This is a server setting.");
            WorldGrid.Enabled = Bind(SecBuild, "World grid", false, "The build ghost lands on a grid fixed to the world, so pieces built apart still line up. This is a server setting.");
            // Grid lines can be from 0.25 to 8 metres apart, with 1 as the default. Crops below
            // get their own finer spacing, with 0.5 as the default.
            WorldGrid.Size = Range(SecBuild, "World grid size", 1f, 0.25f, 8f, "How far apart the world grid's lines are, in metres. This is a server setting.");
            WorldGrid.CropSize = Range(SecBuild, "Crop grid size", 0.5f, 0.25f, 4f, "How far apart crops are set on the world grid, in metres. This is a server setting.");
            // KeyCode.None leaves the toggle unbound by default.
            WorldGrid.Key = Config.Bind(SecBuild, "World grid key", new KeyboardShortcut(KeyCode.None), "Turns the world grid off and on for you while building. Empty turns the key off.");
        }
    }
}
