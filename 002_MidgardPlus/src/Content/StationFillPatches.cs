using System;
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>The station kinds the "Stations use nearby chests" rule lists are keyed by.</summary>
    internal static partial class StationFillPatches
    {
        /// <summary>Other spellings of a kind (plurals and the game's prefab names), squashed, to the kind.</summary>
        private static readonly Dictionary<string, string> Kinds = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "smelters", "smelter" },
            { "furnace", "blastfurnace" }, { "furnaces", "blastfurnace" }, { "blastfurnaces", "blastfurnace" },
            { "kilns", "kiln" }, { "charcoalkiln", "kiln" },
            { "windmills", "windmill" },
            { "spinningwheels", "spinningwheel" }, { "piecespinningwheel", "spinningwheel" },
            { "refinery", "eitrrefinery" }, { "eitrrefineries", "eitrrefinery" },
            { "fire", "fires" }, { "fireplace", "fires" }, { "fireplaces", "fires" },
            { "cookingstations", "cookingstation" },
            { "fermenters", "fermenter" },
            { "beehives", "beehive" },
            { "sapcollectors", "sapcollector" },
        };

        /// <summary>A written kind name to the kind; a name that is no other spelling is kept as written.</summary>
        public static string Alias(string token)
        {
            string key = ReserveMath.Squash(token);
            return Kinds.TryGetValue(key, out string kind) ? kind : key;
        }

        /// <summary>The kind of the station behind this view, from its prefab name.</summary>
        public static string KindOf(ZNetView view)
        {
            if (view == null) return "smelter";
            return Alias(Utils.GetPrefabName(view.gameObject));
        }
    }
}
