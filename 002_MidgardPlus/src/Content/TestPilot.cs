using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal partial class TestPilot
    {
        public static object Instance;
        public string OutDir;
        public System.Collections.IEnumerator Run(string suite, string name, System.Func<Check, System.Collections.IEnumerator> body, float seconds) { yield break; }
        public static object Short(string p0, int p1) {  return default; }
        public void StartMeasure() {  }
        public Dictionary<string, float> StopMeasure() { return new Dictionary<string, float>(); }
        public static Dictionary<string, System.Func<TestPilot, System.Collections.IEnumerator>> Suites = new Dictionary<string, System.Func<TestPilot, System.Collections.IEnumerator>>();
        public object WorldName;
        internal partial class Check
        {
            public Dictionary<string, string> Data = new Dictionary<string, string>();
            public void Expect(bool p0, string p1) {  }
            public void Put(string label, object p1) {  }
            public void Skip(string p0) {  }
        }
    }
}
