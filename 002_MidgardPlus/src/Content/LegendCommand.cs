using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The admin's "midgardplus legend ..." verbs: give a legendary (or all of them), fill the held
    /// one's bar, grow or wake it, and say where one drops. Each returns the line to show.
    /// </summary>
    internal static class LegendCommand
    {
        internal const string Verb = "legend";

        /// <summary>Runs one "midgardplus legend ..." line.</summary>
        internal static string Run(string line)
        {
            List<string> words = (line ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // "midgardplus legend" itself.
            if (words.Count > 0 && words[0].Equals("midgardplus", StringComparison.OrdinalIgnoreCase))
            {
                words.RemoveAt(0);
            }
            if (words.Count > 0 && words[0].Equals(Verb, StringComparison.OrdinalIgnoreCase))
            {
                words.RemoveAt(0);
            }
            string what = words.Count > 0 ? words[0].ToLowerInvariant() : "";
            string rest = string.Join(" ", words.Skip(1));
            Player me = Player.m_localPlayer;
            switch (what)
            {
                case "fill":
                    return LegendCharge.FillHeld();
                case "grow":
                    return Grow(me, rest);
                case "wake":
                case "awaken":
                    return LegendWaking.Command(me, me != null ? me.GetCurrentWeapon() : null);
                case "where":
                    return LegendFinds.Where(rest);
                case "all":
                    return Give(me, SupporterLegendaries.All);
                default:
                    return GiveNamed(me, string.Join(" ", words));
            }
        }

        /// <summary>"grow 50": the held legendary's growth set to that share (0 to 100).</summary>
        private static string Grow(Player me, string share)
        {
            ItemDrop.ItemData held = me != null ? me.GetCurrentWeapon() : null;
            if (held == null || SupporterLegendaries.Of(held) == null)
            {
                return Loc.T("legend_command_grow_none");
            }
            if (!float.TryParse(share, NumberStyles.Float, CultureInfo.InvariantCulture, out float percent))
            {
                return Loc.T("legend_command_grow_usage");
            }
            return LegendGrowth.Set(held, Mathf.Clamp(percent, 0f, 100f) / 100f);
        }

        /// <summary>
        /// "legend NAME": the legendary of that name; a name of a player here (or none) gives them
        /// one they do not own yet.
        /// </summary>
        private static string GiveNamed(Player me, string name)
        {
            List<Legend> found = SupporterLegendaries.Find(name);
            if (name.Length > 0 && found.Count > 0 && found.Count < SupporterLegendaries.All.Count)
            {
                return Give(me, found.Take(1).ToList());
            }
            if (name.Length > 0 && (me == null || !string.Equals(me.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase)))
            {
                return Loc.T("legend_where_missing", name);
            }
            Legend unowned = SupporterLegendaries.All.FirstOrDefault(l => !Owns(me, l));
            return unowned == null ? Loc.T("legend_give_none") : Give(me, new List<Legend> { unowned });
        }

        private static bool Owns(Player me, Legend legend)
        {
            return me != null && me.GetInventory().GetAllItems().Any(i => SupporterLegendaries.Of(i) == legend);
        }

        private static string Give(Player me, List<Legend> legends)
        {
            if (me == null)
            {
                return Loc.T("legend_fill_none");
            }
            List<string> given = new List<string>();
            foreach (Legend legend in legends)
            {
                if (legend.Made != null && me.GetInventory().AddItem(legend.Prefab, 1, 1, 0, 0L, "", false, false) != null)
                {
                    given.Add(SupporterLegendaries.NameOf(legend));
                }
            }
            return given.Count == 0 ? Loc.T("legend_give_none") : Loc.T("legend_given", string.Join(", ", given));
        }
    }
}
