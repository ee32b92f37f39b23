using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal partial class JobState
    {
        public Component Anchor;
        public int AnchorMisses;
        public Vector3 At;
        public void Begin(JobStep step, Component target, string name) {  }
        public bool Bound;
        public float Closest;
        public void EndStep() {  }
        public JobKind Kind;
        public string Need;
        public float NextAnchorLook;
        public float NextFlush;
        public float ProgressAt;
        public void Reset() {  }
        public void Rest(Component target, float seconds) {  }
        public float RestUntil;
        public string SavedNeed;
        public bool Skipped(Component target) {  return default; }
        public JobStep Step;
        public float StepStarted;
        public Dictionary<string, int> Tally = new Dictionary<string, int>();
        public Component Target;
        public string TargetName;
        public int Turn;
    }
}
