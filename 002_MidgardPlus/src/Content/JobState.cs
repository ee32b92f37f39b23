using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    public partial class JobState
    {
        public Component Anchor;
        public int AnchorMisses;
        public Vector3 At;
        public void Begin(JobStep store, Container home, string p2) {  }
        public bool Bound;
        public float Closest;
        public void EndStep() {  }
        public JobKind Kind;
        public string Need;
        public float NextAnchorLook;
        public float NextFlush;
        public float ProgressAt;
        public void Reset() {  }
        public void Rest(Container chest, float p1) {  }
        public float RestUntil;
        public object SavedNeed;
        public bool Skipped(Pickable pickable) {  return default; }
        public JobStep Step;
        public float StepStarted;
        public object Tally;
        public Pickable Target;
        public string TargetName;
        public int Turn;
    }
}
