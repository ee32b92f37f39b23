using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// What a companion remembers of its job: the kind and site, the anchor it works for, the step in
    /// hand with its target and timers, what it needs, a tally of what it did, and the targets it
    /// set aside for a while.
    /// </summary>
    internal partial class JobState
    {
        public JobKind Kind;
        public Vector3 At;
        public Component Anchor;
        public int AnchorMisses;
        public float NextAnchorLook;
        public JobStep Step;
        public Component Target;
        public string TargetName;
        public float StepStarted;
        public float ProgressAt;
        public float Closest;
        public float RestUntil;
        public float NextFlush;
        public int Turn;
        public Dictionary<string, int> Tally = new Dictionary<string, int>();
        public string Need;
        public string SavedNeed;

        // Targets set aside, by instance id, until the time given.
        private readonly Dictionary<int, float> _resting = new Dictionary<int, float>();

        /// <summary>True while it has a job.</summary>
        public bool Bound
        {
            get { return Kind != JobKind.None; }
        }

        /// <summary>Forgets everything but the kind and the site.</summary>
        public void Reset()
        {
            Anchor = null;
            AnchorMisses = 0;
            NextAnchorLook = 0f;
            EndStep();
            RestUntil = 0f;
            NextFlush = 0f;
            Turn = 0;
            Tally.Clear();
            Need = null;
            SavedNeed = null;
            _resting.Clear();
        }

        public void Begin(JobStep step, Component target, string name)
        {
            Step = step;
            Target = target;
            TargetName = name;
            StepStarted = Time.time;
            ProgressAt = Time.time;
            Closest = float.PositiveInfinity;
        }

        public void EndStep()
        {
            Step = JobStep.None;
            Target = null;
            TargetName = null;
            StepStarted = 0f;
            ProgressAt = 0f;
            Closest = float.PositiveInfinity;
        }

        /// <summary>Sets the target aside for the given seconds.</summary>
        public void Rest(Component target, float seconds)
        {
            if (target == null)
            {
                return;
            }
            _resting[target.GetInstanceID()] = Time.time + seconds;
        }

        /// <summary>Whether the target is still set aside.</summary>
        public bool Skipped(Component target)
        {
            if (target == null || !_resting.TryGetValue(target.GetInstanceID(), out float until))
            {
                return false;
            }
            if (Time.time < until)
            {
                return true;
            }
            _resting.Remove(target.GetInstanceID());
            return false;
        }
    }
}
