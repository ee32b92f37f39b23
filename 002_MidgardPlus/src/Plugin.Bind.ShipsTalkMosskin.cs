/*
 * Binds the sailing settings, the village folk's talk switch and the Mosskin's switch and size,
 * storing each in a static field of its content class. The sailing entries share the local section
 * name sec. Server settings go through Bind and Range, the see-through amount is a player option
 * wrapped in Own, and the boost key is bound straight on Config.
 */
using BepInEx.Configuration;
using MidgardPlus.Content;
using UnityEngine;

namespace MidgardPlus
{
    public partial class Plugin
    {
        /// <summary>
        /// Binds the settings of the longship upgrades and the surtling boost, the
        /// village folk's talk, and the Mosskin boss the boss director stages.
        /// </summary>
        private void BindShipsTalkMosskin()
        {
            const string sec = "10 - Sailing";
            ShipKit.Enabled = Bind(sec, "Longship upgrades", false, "A post by a longship's mast sells it fittings one by one: a tent, a trader lantern, shields, dyed sails, a mast that lowers, a deck brazier, then barrels and crates that each add a row to its hold. E at the post buys the next, Shift+E lowers or raises the mast; once all are fitted E dyes the sails. A wrecked longship leaves what its fittings cost. This is a server setting.");
            // A percentage of the usual cost from 0 to 500, so 200 doubles the price of every
            // fitting.
            ShipKit.CostPercent = Range(sec, "Longship upgrade cost", 100, 0, 500, "What the longship fittings cost, in percent of their usual cost. 0 makes them free. This is a server setting.");
            ShipKit.BoostEnabled = Bind(sec, "Surtling boost", false, "The helmsman can burn surtling cores to push the ship on: from a longship's deck brazier first, then from the ship's hold. This is a server setting.");
            // Seconds at full sail for each core; at the default of 60, ten cores keep the boost
            // going for ten minutes.
            ShipKit.SecondsPerCore = Range(sec, "Surtling boost seconds per core", 60f, 5f, 600f, "How many seconds one surtling core keeps the boost going at full sail. This is a server setting.");
            ShipKit.BoostStrength = Range(sec, "Surtling boost strength", 1f, 0.1f, 5f, "How hard the boost pushes, as a share of the wind in a full sail. This is a server setting.");
            Core.ClearSails.See = Own(Config.Bind(sec, "See through sails", 0f, new ConfigDescription("How much you see through a ship's sails, from 0 (not at all) to 0.9. Your own option; it follows the server while the server controls player options.", new AcceptableValueRange<float>(0f, 0.9f))), 0f);
            // Unlike most keys bound in these methods, this one starts set to B rather than empty.
            ShipKit.BoostKeyEntry = Config.Bind(sec, "Surtling boost key", new KeyboardShortcut(KeyCode.B), "Surtling boost key. Starts or stops the boost while you steer a ship. Empty turns the key off.");

            VillageTalk.Enabled = Bind(SecWorld, "Villagers talk", false, "The folk of a village go by their role and their village's name, and tell you its history, its tales and the way to the next village when you talk to them. This is a server setting.");

            Mosskin.Enabled = Bind("0 - Features", "Mosskin boss", false, "The Mosskin boss: a troll grown over with moss and bark, in a body of his own, who smashes, bellows and brings his own music. This is a server setting.");
            // A multiple of a troll's size, from 0.5 to 3; the default of 1.3 makes him three
            // tenths larger than a troll.
            Mosskin.Size = Range("0 - Features", "Mosskin size", 1.3f, 0.5f, 3f, "How big the Mosskin stands, as a multiple of a troll. This is a server setting.");
        }
    }
}
