using System;
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Api
{
    /// <summary>Events about legendary powers that add-ons hear, and the rules casts ask about.</summary>
    public static class PowerApi
    {
        /// <summary>A power's trigger fired: the player, the item, the trigger ("swing", "block", ...), the creature involved and where.</summary>
        public static event Action<Player, ItemDrop.ItemData, string, Character, Vector3> Triggered;

        /// <summary>A held power was let go: its name and whether it had charged fully.</summary>
        public static event Action<string, bool> Loosed;

        internal static bool HasListeners => Triggered != null || Loosed != null;

        /// <summary>
        /// Fires a cast of the add-on's own for the player (a shot, an area or a show, with its damage), free of any
        /// legendary; what came of it. A delayed cast reports fired at once.
        /// </summary>
        public static CastResult Cast(Player player, CastSpec spec, Character target, Vector3 point)
        {
            if (player == null || spec == null)
            {
                return new CastResult { Problem = "no player or no cast" };
            }
            return Content.LegendCasts.Free(player, spec, target, point);
        }

        /// <summary>
        /// An add-on's rule for how strongly a part of an item's power works for a player: the player, the item, the
        /// part ("bar" for the charge bar's fills, "cast" for a cast's damage); what it gives multiplies the part.
        /// </summary>
        public static event Func<Player, ItemDrop.ItemData, string, float> Scaling;

        /// <summary>How strongly a part of an item's power works for this player: the product of the add-ons' rules, never below 0; 1 with none.</summary>
        public static float PartScale(Player player, ItemDrop.ItemData item, string part)
        {
            Func<Player, ItemDrop.ItemData, string, float> rules = Scaling;
            if (rules == null) return 1f;
            float scale = 1f;
            foreach (Func<Player, ItemDrop.ItemData, string, float> rule in rules.GetInvocationList())
            {
                try
                {
                    scale *= Mathf.Max(0f, rule(player, item, part));
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning("An add-on failed on a MidgardPlus part scale: " + ex.Message);
                }
            }
            return scale;
        }

        /// <summary>Whether a cast may hit a creature: never its caster, other players only when the cast hits players.</summary>
        public static bool CanHit(Player player, Character target, bool hitPlayers)
        {
            if (target == null || target == player) return false;
            return !(target is Player) || hitPlayers;
        }

        public static void RaiseTriggered(Player player, ItemDrop.ItemData item, string trigger, Character other, Vector3 at)
        {
            Action<Player, ItemDrop.ItemData, string, Character, Vector3> listeners = Triggered;
            if (listeners != null) MidgardApi.Post(() => listeners(player, item, trigger, other, at));
        }

        public static void RaiseLoosed(string name, bool done)
        {
            Action<string, bool> listeners = Loosed;
            if (listeners != null) MidgardApi.Post(() => listeners(name, done));
        }
    }
}
