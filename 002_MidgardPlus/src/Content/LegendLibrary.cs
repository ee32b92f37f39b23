using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The legendaries' named powers. The power classes (crescents, wand forms) read a power from
    /// its definition into a state kept on the legend (<see cref="Legend.Classes"/>, by the power's
    /// name); the plain states (the wolf's breath, the unclosing cut...) are kept there as they are.
    /// Forging lets each state shape the item once it is made; describing gives the tooltip lines,
    /// those of powers still closed by waking apart.
    /// </summary>
    internal static partial class LegendLibrary
    {
        private static readonly Dictionary<string, WandClass> Wands = new Dictionary<string, WandClass>(StringComparer.Ordinal)
        {
            { VidofnirsFallClass.Key, new VidofnirsFallClass() },
            { GatesOfDeathClass.Key, new GatesOfDeathClass() },
        };

        private static readonly Dictionary<string, CrescentClass> Crescents = new Dictionary<string, CrescentClass>(StringComparer.Ordinal)
        {
            { FullMoonClass.Key, new FullMoonClass() },
        };

        /// <summary>Reads one power of a definition into the legend's states; false (with a problem noted) for an unknown one.</summary>
        internal static bool Attach(Legend legend, string power, Dictionary<string, object> p, List<string> problems)
        {
            if (legend == null || string.IsNullOrEmpty(power))
            {
                return false;
            }
            object state = null;
            if (Wands.TryGetValue(power, out WandClass wand))
            {
                state = wand.Attach(legend, p, problems);
            }
            else if (Crescents.TryGetValue(power, out CrescentClass crescent))
            {
                state = crescent.Attach(legend, p, problems);
            }
            else
            {
                problems?.Add(legend.Id + ": no power called " + power);
                return false;
            }
            if (state == null)
            {
                return false;
            }
            legend.Classes[power] = state;
            return true;
        }

        /// <summary>The state of a power the legend carries, or null.</summary>
        public static T StateOf<T>(Legend legend, string name) where T : class
        {
            if (legend == null || name == null || !legend.Classes.TryGetValue(name, out object state))
            {
                return null;
            }
            return state as T;
        }

        /// <summary>Lets every state of the legend shape its made item; returns the clauses they add.</summary>
        internal static string Forge(Legend legend, GameObject prefab, ItemDrop.ItemData.SharedData shared)
        {
            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, object> power in legend.Classes)
            {
                try
                {
                    text.Append(ForgeOne(legend, prefab, shared, power.Key, power.Value));
                }
                catch (Exception ex)
                {
                    LegendKit.Warn("Supporter legendaries: " + legend.Prefab + "'s " + power.Key + " could not be forged", ex);
                }
            }
            return text.ToString();
        }

        private static string ForgeOne(Legend legend, GameObject prefab, ItemDrop.ItemData.SharedData shared, string name, object state)
        {
            if (Wands.TryGetValue(name, out WandClass wand))
            {
                return wand.Forge(prefab, shared, legend, state);
            }
            if (Crescents.TryGetValue(name, out CrescentClass crescent))
            {
                return crescent.Forge(prefab, shared, legend, state);
            }
            switch (state)
            {
                case MoonTurn turn: return turn.Forge();
                case UnclosingCut cut: return cut.Forge(legend);
                case Awakening awake: return awake.Forge(prefab, legend);
                case FenrirBreath breath:
                    breath.Made = TrajansHrodvitnir.BuildWolf(legend, breath);
                    TrajansHrodvitnir.BuildBreath(breath);
                    return breath.Made != null ? ", and a wolf of fire on a full bar" : "";
                case FireName fireName:
                    TrajansHrodvitnir.BuildEmber(fireName);
                    return ", and a name written in fire";
                default: return "";
            }
        }

        /// <summary>
        /// The tooltip lines of the legend's named powers; the lines of powers whose waking stage
        /// is still closed come back apart, in <paramref name="gated"/>, greyed.
        /// </summary>
        public static string Describe(ItemDrop.ItemData item, Legend legend, out string gated)
        {
            StringBuilder open = new StringBuilder();
            StringBuilder closed = new StringBuilder();
            if (legend != null && item != null)
            {
                foreach (KeyValuePair<string, object> power in legend.Classes)
                {
                    string line = DescribeOne(item, legend, power.Key, power.Value);
                    if (string.IsNullOrEmpty(line))
                    {
                        continue;
                    }
                    int role = LegendWaking.RoleOf(power.Key);
                    StringBuilder into = LegendWaking.Opens(item, role) ? open : closed;
                    if (into.Length > 0)
                    {
                        into.Append('\n');
                    }
                    into.Append(LegendWaking.Mark(line, item, role));
                }
            }
            gated = closed.ToString();
            return open.ToString();
        }

        private static string DescribeOne(ItemDrop.ItemData item, Legend legend, string name, object state)
        {
            if (Wands.TryGetValue(name, out WandClass wand))
            {
                return wand.Describe(item, legend, state);
            }
            if (Crescents.TryGetValue(name, out CrescentClass crescent))
            {
                return crescent.Describe(item, legend, state);
            }
            switch (state)
            {
                case MoonTurn turn: return turn.Describe(item, legend);
                case UnclosingCut cut: return cut.Made != null ? cut.Describe(item) : "";
                case Awakening awake: return awake.Describe(item, legend);
                default: return KeyedLine(legend, name);
            }
        }

        /// <summary>A power with no describer of its own: its text key, when the table has one.</summary>
        private static string KeyedLine(Legend legend, string name)
        {
            string key = "legend_" + legend.Id + "_power_" + name;
            return Loc.Has("English", key) ? Loc.T(key) : "";
        }
    }
}
