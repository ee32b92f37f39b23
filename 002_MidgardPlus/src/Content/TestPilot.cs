using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    public partial class TestPilot
    {
        public static object Instance;
        public string OutDir;
        public object Run(string p0, string p1, object p2, int p3) {  return default; }
        public static object Short(string p0, int p1) {  return default; }
        public void StartMeasure() {  }
        public object StopMeasure() {  return default; }
        public static object Suites;
        public object WorldName;
    }
}
