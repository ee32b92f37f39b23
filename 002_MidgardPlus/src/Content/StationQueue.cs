/*
 * Keeps a work plan for a smelter, cooking station or fermenter as text on its ZDO. Edit passes
 * the current plan through a caller's change function and writes the result back; Read parses the
 * text into a Plan; Find measures the done count against the lines to pick the current one. The
 * text reads "R|Prefab:Amount,Prefab:Amount", R being 1 for repeat. Inputs lists what a station
 * accepts, so InputFor can turn a line's prefab name back into an ItemDrop.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// A station's work queue: lines of one of its inputs and an amount, with a repeat switch, kept on the
    /// station's ZDO ("MP_StationQueue"; "MP_StationQueueDone" counts what of the whole plan is done).
    /// </summary>
    internal static partial class StationQueue
    {
        internal static Synced<bool> Queues;
        internal static ConfigEntry<KeyboardShortcut> Key;

        /// <summary>
        /// False while the setting is unset.
        /// </summary>
        public static bool On => Queues != null && Queues.Value;

        /// <summary>Writes a changed plan as the station's owner; a null plan (or one with no lines) clears it.</summary>
        public static bool Edit(ZNetView view, Component station, Func<Plan, Plan?> change)
        {
            // Only the ZDO's owner writes, so ownership is claimed first; if the claim does not
            // take hold at once, the edit is refused and false returned.
            if (view == null || !view.IsValid()) return false;
            if (!view.IsOwner()) view.ClaimOwnership();
            if (!view.IsOwner()) return false;
            // The change function always gets a Plan, an empty one when the station has none.
            Plan plan = change(Read(view) ?? new Plan());
            ZDO zdo = view.GetZDO();
            if (plan == null || plan.Lines.Count == 0)
            {
                // Clearing also resets the done count, so a later plan starts from its first line.
                zdo.Set("MP_StationQueue", "");
                zdo.Set("MP_StationQueueDone", 0);
                return true;
            }
            // With repeat on and lines CopperOre 10 and TinOre 5, the text is
            // "1|CopperOre:10,TinOre:5".
            StringBuilder text = new StringBuilder(plan.Repeat ? "1|" : "0|");
            for (int i = 0; i < plan.Lines.Count; i++)
                text.Append(i > 0 ? "," : "").Append(plan.Lines[i].Prefab).Append(':').Append(plan.Lines[i].Amount);
            // The done count is left alone here, so a plan edited part-way keeps its progress.
            zdo.Set("MP_StationQueue", text.ToString());
            return true;
        }

        /// <summary>The line the station works on now: the first whose amount the done count has not reached.</summary>
        public static bool Find(ZNetView view, Component station, out Head head)
        {
            head = null;
            Plan plan = view != null && view.IsValid() ? Read(view) : null;
            if (plan == null) return false;
            // The done count runs across the whole plan, and total is the sum of the line amounts;
            // a plan whose amounts add to zero or less has no current line.
            int total = 0;
            foreach (Line line in plan.Lines) total += line.Amount;
            if (total <= 0) return false;
            int done = view.GetZDO().GetInt("MP_StationQueueDone", 0);
            // Without repeat, a plan done in full reports its last line as Finished, with Done
            // equal to Amount.
            if (done >= total && !plan.Repeat)
            {
                Line last = plan.Lines[plan.Lines.Count - 1];
                head = new Head { Finished = true, Input = InputFor(station, last.Prefab), Done = last.Amount, Amount = last.Amount };
                return true;
            }
            // With repeat the count wraps: lines of 10 and 5 with 23 done give 23 % 15 = 8, under
            // 10, so the first line with 8 done. With 12 done it is 12 - 10 = 2, so the second
            // line with 2 done.
            done %= total;
            foreach (Line line in plan.Lines)
            {
                if (done < line.Amount)
                {
                    head = new Head { Input = InputFor(station, line.Prefab), Done = done, Amount = line.Amount };
                    return true;
                }
                done -= line.Amount;
            }
            return false;
        }

        /// <summary>
        /// Returns null when the station no longer takes that prefab, so a Head's Input can be
        /// null.
        /// </summary>
        public static ItemDrop InputFor(Component station, string prefab) =>
            Inputs(station).Find(input => input.gameObject.name == prefab);

        /// <summary>What the station takes in: its conversions' inputs, each once.</summary>
        public static List<ItemDrop> Inputs(Component station)
        {
            // Only Smelter, CookingStation and Fermenter are recognised; any other component gives
            // an empty list. Null conversions and inputs are skipped, and each input is listed
            // once.
            List<ItemDrop> inputs = new List<ItemDrop>();
            void Add(ItemDrop input) { if (input != null && !inputs.Contains(input)) inputs.Add(input); }
            if (station is Smelter smelter) foreach (Smelter.ItemConversion c in smelter.m_conversion) Add(c?.m_from);
            else if (station is CookingStation cooking) foreach (CookingStation.ItemConversion c in cooking.m_conversion) Add(c?.m_from);
            else if (station is Fermenter fermenter) foreach (Fermenter.ItemConversion c in fermenter.m_conversion) Add(c?.m_from);
            return inputs;
        }

        public static string Name(ItemDrop input)
        {
            // A null input gives an empty name; the name is localized only once Localization
            // exists.
            string name = input != null ? input.m_itemData.m_shared.m_name : "";
            return Localization.instance == null ? name : Localization.instance.Localize(name);
        }

        /// <summary>The station's plan, or null when its queue is empty.</summary>
        public static Plan? Read(ZNetView view)
        {
            // A missing or invalid view reads as empty text, and text with no '|', including the
            // empty text written on clear, means no plan.
            string text = view != null && view.IsValid() ? view.GetZDO().GetString("MP_StationQueue", "") : "";
            int bar = text.IndexOf('|');
            if (bar < 0) return null;
            // Anything but "1" before the bar means no repeat.
            Plan plan = new Plan { Repeat = text.Substring(0, bar) == "1" };
            foreach (string entry in text.Substring(bar + 1).Split(','))
            {
                // Split at the last ':', so a name holding a ':' stays whole; entries with an
                // empty name or a non-number amount are dropped without notice.
                int colon = entry.LastIndexOf(':');
                if (colon > 0 && int.TryParse(entry.Substring(colon + 1), out int amount))
                    plan.Lines.Add(new Line { Prefab = entry.Substring(0, colon), Amount = amount });
            }
            // A plan whose entries were all dropped reads as no plan.
            return plan.Lines.Count > 0 ? plan : null;
        }

        internal partial class Plan
        {
            /// <summary>
            /// Worked in list order; Find walks them front to back.
            /// </summary>
            public List<StationQueue.Line> Lines = new List<StationQueue.Line>();
            public bool Repeat;
        }
        internal partial class Line
        {
            public int Amount;
            public string Prefab;
        }
        internal partial class Head
        {
            public int Amount;
            /// <summary>
            /// Items done within this line, from 0 up to Amount.
            /// </summary>
            public int Done;
            /// <summary>
            /// True only for a non-repeating plan done in full.
            /// </summary>
            public bool Finished;
            public ItemDrop Input;
        }
    }
}
