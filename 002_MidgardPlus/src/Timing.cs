using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace MidgardPlus
{
    /// <summary>
    /// An optional profiler: while <see cref="On"/>, named parts add up the time they take, and single steps
    /// are measured and logged.
    /// </summary>
    public static class Timing
    {
        /// <summary>Whether timing is measured and logged: while "Detailed log" is on.</summary>
        public static bool On => Plugin.DetailedLog != null && Plugin.DetailedLog.Value;

        /// <summary>A step that takes longer than this many milliseconds is logged by <see cref="Check"/>.</summary>
        private const double SlowMs = 5.0;

        private static readonly List<string> Names = new List<string>();
        private static readonly List<double> Totals = new List<double>();
        private static readonly List<int> Calls = new List<int>();

        /// <summary>A time stamp to measure from.</summary>
        public static long Start() => Stopwatch.GetTimestamp();

        /// <summary>Milliseconds since a stamp from <see cref="Start"/>.</summary>
        public static double Since(long start) => (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;

        /// <summary>Logs how long something took, when timing is on.</summary>
        public static void Stop(long start, string what)
        {
            if (On)
            {
                Plugin.Log?.LogInfo($"Timing: {what} took {Since(start):0.00} ms");
            }
        }

        /// <summary>A stamp for <see cref="Add"/>, or 0 when timing is off.</summary>
        public static long Begin() => On ? Stopwatch.GetTimestamp() : 0L;

        /// <summary>The id of a named part whose time adds up.</summary>
        public static int Part(string name)
        {
            lock (Names)
            {
                int at = Names.IndexOf(name);
                if (at >= 0) return at;
                Names.Add(name);
                Totals.Add(0);
                Calls.Add(0);
                return Names.Count - 1;
            }
        }

        /// <summary>Adds the time since <paramref name="start"/> to a part; nothing for a stamp of 0.</summary>
        public static void Add(int part, long start)
        {
            if (start == 0L || part < 0) return;
            lock (Names)
            {
                if (part >= Names.Count) return;
                Totals[part] += Since(start);
                Calls[part]++;
            }
        }

        /// <summary>Logs a step that took long, when timing is on.</summary>
        public static void Check(long start, string name)
        {
            if (!On) return;
            double ms = Since(start);
            if (ms >= SlowMs)
            {
                Plugin.Log?.LogInfo($"Timing: {name} took {ms:0.00} ms");
            }
        }

        /// <summary>The parts' totals so far, slowest first.</summary>
        internal static List<string> Report()
        {
            List<string> lines = new List<string>();
            lock (Names)
            {
                List<int> order = new List<int>();
                for (int i = 0; i < Names.Count; i++) order.Add(i);
                order.Sort((a, b) => Totals[b].CompareTo(Totals[a]));
                foreach (int i in order)
                {
                    if (Calls[i] > 0) lines.Add($"{Names[i]}: {Totals[i]:0.0} ms over {Calls[i]} call(s)");
                }
            }
            return lines;
        }
    }
}
