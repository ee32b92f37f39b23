/*
 * Runs one named test suite at a time on a throwaway game object that the pilot console command
 * creates. Each suite in the table drives its trials through Run, which steps a trial's body frame
 * by frame and records the result in a Check, then logs the outcome with any data the trial put.
 * Trials can time a stretch with StartMeasure and StopMeasure, fed by Update's record of the
 * slowest frame. When the suite ends, Fly clears Instance and destroys the object, which lets a
 * new run start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The developer's test pilot: runs a named suite of in-game trials on the local player ("pilot &lt;suite&gt;" in
    /// the console) and records each trial's check: what it noted, what it expected and missed, or why it was skipped.
    /// </summary>
    internal partial class TestPilot : MonoBehaviour
    {
        /// <summary>The pilot running now; null while none runs.</summary>
        public static TestPilot Instance;

        /// <summary>
        /// Keys are the words typed after pilot, matched case-sensitively; each entry takes the
        /// running pilot and returns the suite's coroutine.
        /// </summary>
        public static Dictionary<string, Func<TestPilot, IEnumerator>> Suites = new Dictionary<string, Func<TestPilot, IEnumerator>>();

        // The console command comes with the suite table, which the start fills.
        static TestPilot()
        {
            // A static constructor runs once, when the type is first used, so the command is
            // registered only after something touches TestPilot.
            CommandManager.Instance.AddConsoleCommand(new PilotCommand());
        }

        /// <summary>Where trials keep what a later run reads.</summary>
        public string OutDir => Directory.CreateDirectory(Path.Combine(Paths.ConfigPath, "midgardplus-pilot")).FullName;

        public string WorldName => ZNet.instance != null ? ZNet.instance.GetWorldName() : "";

        private float _measureFrom;
        private int _framesFrom;
        private float _worstFrame;

        /// <summary>
        /// Returns null for null and keeps text within max as is; for example, ("abcdef", 3) gives
        /// "abc".
        /// </summary>
        public static string Short(string text, int max) => text == null || text.Length <= max ? text : text.Substring(0, max);

        /// <summary>One trial: its body runs until it ends, throws, or its time is up, and its check is recorded.</summary>
        public IEnumerator Run(string suite, string name, Func<Check, IEnumerator> body, float seconds)
        {
            Check c = new Check { Suite = suite, Name = name };
            float end = Time.time + seconds;
            IEnumerator steps = null;
            // Creating the enumerator is guarded on its own because a body that is not an iterator
            // method can throw here; steps then stays null and the loop is skipped.
            try
            {
                steps = body(c);
            }
            catch (Exception ex)
            {
                c.Expect(false, "threw: " + ex.Message);
            }
            // Steps are driven by hand because C# forbids yield inside a try that has a catch, so
            // each MoveNext is wrapped instead.
            while (steps != null)
            {
                try
                {
                    if (!steps.MoveNext())
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    c.Expect(false, "threw: " + ex.Message);
                    break;
                }
                // The deadline is checked only after a step returns, in scaled game time: with 10
                // s from time 5, a step ending at 15.2 fails the trial.
                if (Time.time > end)
                {
                    c.Expect(false, "ran past its " + seconds + " s");
                    break;
                }
                // Passing the body's own yield value on lets Unity honour its waits.
                yield return steps.Current;
            }
            Plugin.Log.LogInfo("Test pilot " + suite + ", " + name + ": " + c.Outcome +
                string.Concat(c.Data.Select(kv => " | " + kv.Key + "=" + kv.Value)));
        }

        public void StartMeasure()
        {
            _measureFrom = Time.time;
            _framesFrom = Time.frameCount;
            _worstFrame = 0f;
        }

        /// <summary>The frames and seconds since StartMeasure, and the longest frame in milliseconds.</summary>
        public Dictionary<string, float> StopMeasure()
        {
            // Frames is a float difference; without a prior StartMeasure the baselines are zero,
            // so counts run from the game's start.
            return new Dictionary<string, float>
            {
                ["frames"] = Time.frameCount - _framesFrom,
                ["seconds"] = Time.time - _measureFrom,
                ["worst_frame_ms"] = _worstFrame * 1000f
            };
        }

        private void Update()
        {
            // Tracks the slowest frame since the object was created or since the last
            // StartMeasure.
            _worstFrame = Mathf.Max(_worstFrame, Time.deltaTime);
        }

        private IEnumerator Fly(string suite)
        {
            yield return Suites[suite](this);
            Instance = null;
            Destroy(gameObject);
        }

        private sealed class PilotCommand : ConsoleCommand
        {
            public override string Name => "pilot";
            public override string Help => "pilot <suite>: runs a test suite (" + string.Join(", ", Suites.Keys) + ")";

            public override void Run(string[] args)
            {
                string suite = args.Length > 0 ? args[0] : "";
                // Refuses unknown suites, a missing local player, or a second run, printing the
                // help with its list of suites or a busy note.
                if (!Suites.ContainsKey(suite) || Player.m_localPlayer == null || Instance != null)
                {
                    global::Console.instance?.Print(Instance != null ? "A test pilot is already running." : Help);
                    return;
                }
                Instance = new GameObject("MidgardPlus test pilot").AddComponent<TestPilot>();
                Instance.StartCoroutine(Instance.Fly(suite));
            }
        }

        internal partial class Check
        {
            public string Suite, Name;
            public readonly List<string> Missed = new List<string>();
            public string Skipped;
            public Dictionary<string, string> Data = new Dictionary<string, string>();

            /// <summary>
            /// A skip outranks missed expectations, so a skipped trial never reads as failed.
            /// </summary>
            public string Outcome => Skipped != null ? "skipped (" + Skipped + ")"
                : Missed.Count > 0 ? "failed (" + string.Join("; ", Missed) + ")" : "passed";

            public void Expect(bool holds, string otherwise)
            {
                if (!holds)
                {
                    Missed.Add(otherwise);
                }
            }

            /// <summary>
            /// Putting a label again overwrites its earlier value.
            /// </summary>
            public void Put(string label, object value) => Data[label] = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);

            public void Skip(string why) => Skipped = why;
        }
    }
}
