/*
 * Binds the legendary weapons' settings into the plugin's configuration, storing each entry in a
 * static field of the content class it belongs to. Entries described as server settings go through
 * the plugin's Bind, Range and Choice helpers. The form key, effect level, sound volume and pitch
 * softening are described as settings of this computer and are bound straight on Config with
 * BepInEx descriptions. Each saved value is found by its section and key strings, so renaming
 * either leaves the old value behind and the entry starts again from its default.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace MidgardPlus
{
    public partial class Plugin
    {
        /// <summary>The supporter legendaries' settings: loot, form key, rumours, balance and effects.</summary>
        private void BindLegends()
        {
            Content.SupporterLegendaries.LootOn = Bind(SecWorld, "Supporter legendaries in loot", true, "Supporter legendaries in loot. The legendary weapons, bows and shields made in honour of the mod's supporters can drop from the creatures and chests named for each, rolled by the server: a drop inside its home stretch is four times as likely, one you already own keeps a quarter of its chance. Off, none drops and no rumour is told. Admins can still give them. This is a server setting.");
            // Bound straight on Config, unlike the server settings around it; F is only the
            // default shortcut, and a player can rebind it.
            Content.LegendForms.TurnKey = Config.Bind(SecWorld, "Legendary form key", new KeyboardShortcut(KeyCode.F), "Legendary form key. Hold it with a legendary in hand: it changes a shaped legendary's form, and on a full bar it calls a power released by key.");
            Content.BloodDraw.OnSetting = Bind(SecWorld, "Hrodvitnir draws blood", true, "Hrodvitnir draws blood. With no arrows carried, Trajan's Hrodvitnir looses its own shaft and takes a little of your health for it, never below 1. Off, it wants arrows like any bow. This is a server setting.");
            Content.LegendRumours.Enabled = Bind(SecWorld, "Legendary rumours", true, "Legendary rumours. Each legendary sleeps in a home stretch of its own in every world. After you have stood a while in its land, Hugin tells you where. This is a server setting.");
            Content.LegendRumours.OnMap = Bind(SecWorld, "Legendary rumours on the map", true, "Legendary rumours on the map. Hugin's rumour also sets a pin and a circle on your map where the legendary sleeps. This is a server setting.");
            // The floor of 1 always leaves a sliver of the drop chance outside the home stretch,
            // while 100 removes the difference between home and elsewhere.
            Content.LegendFinds.OutsidePercent = Range(SecWorld, "Legendary drops outside their place", 50f, 1f, 100f, "Legendary drops outside their place. How much of a legendary's drop chance is left outside its home stretch, in percent. 100 drops it as often everywhere. This is a server setting.");
            // The default, As made, is one of the five listed choices and is passed again as the
            // last argument; Custom is the choice whose description points to Legendary strength
            // below.
            Content.LegendGrowth.Balance = Choice(SecWorld, "Legendary balance", "As made", new[] { "As made", "Progression", "Gentle", "Mighty", "Custom" }, "Legendary balance. How strong every legendary is in this world: As made, Progression (from 35 % with no boss beaten to full with all seven), Gentle (60 %), Mighty (150 %) or Custom (Legendary strength). This is a server setting.", "As made");
            // Its description ties it to Custom balance; the range runs from a quarter of full
            // strength at 25 to three times full strength at 300.
            Content.LegendGrowth.Strength = Range(SecWorld, "Legendary strength", 100f, 25f, 300f, "Legendary strength. With Legendary balance at Custom, how strong every legendary is, in percent. This is a server setting.");
            Content.LegendGrowth.FinisherGrows = Bind(SecWorld, "Legendary finisher needs growth", false, "Legendary finisher needs growth. A growing legendary calls its full-bar power only once it has grown fully. This is a server setting.");
            Content.LegendWaking.StartDormant = Bind(SecWorld, "Legendaries start dormant", true, "Legendaries start dormant. A growing legendary sleeps until it has seen a boss fall, and its powers open as it grows. Off, it is awake from the start. This is a server setting.", false);
            Content.LegendFx.On = Bind(SecWorld, "Legendary effects", true, "Legendary effects. Off, the legendaries' flashes, sparks and bursts are not shown; their damage is unchanged. This is a server setting.");
            // A cap on live effects, from 4 to 400 with 48 by default; by its description the
            // oldest effects give way once the cap is reached.
            Content.LegendFx.Most = Range(SecWorld, "Most legendary effects allowed", 48, 4, 400, "Most legendary effects allowed. How many legendary effects may be alive at once; the oldest make way. This is a server setting.");
            // AcceptableValueList limits this per-computer choice to Full, Tame or Light, with
            // Full as the default.
            Content.LegendFx.Mine = Config.Bind(SecWorld, "My legendary effects", "Full", new ConfigDescription("My legendary effects. How many of the legendaries' effects this computer shows: Full, Tame or Light.", new AcceptableValueList<string>("Full", "Tame", "Light")));
            // A percentage of the legendaries' own loudness, from silence at 0 up to double at
            // 200.
            Content.LegendSound.Volume = Config.Bind(SecWorld, "Legendary sound volume", 100f, new ConfigDescription("Legendary sound volume, in percent, for the legendaries' own sounds on this computer.", new AcceptableValueRange<float>(0f, 200f)));
            Content.LegendSound.Soften = Config.Bind(SecWorld, "Soften high pitched legendary sounds", false, "Soften high pitched legendary sounds. Lowers the pitch of the legendaries' sharpest sounds on this computer.");
        }
    }
}
