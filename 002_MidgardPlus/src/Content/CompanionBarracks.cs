using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class CompanionBarracks
    {
        public static void Order(ZDOID house, Row row, int order, string arg) {  }
        public static void Ask(ZDOID barrHouseId) {  }
        public static object Facing(string arg) {  return default; }
        public static bool On;
        public static void Register() {  }
        public static void ReportGone(ZDO p0, Character character, bool p2) {  }
        public static Vector3 SpotNear(Vector3 at, object p1) {  return default; }
        internal partial class Row
        {
            public Vector3 At;
            public object Day;
            public string Follow;
            public int Gear;
            public float Health;
            public bool Home;
            public ZDOID Id;
            public int Job;
            public object Level;
            public float Max;
            public string Name;
            public float Role;
            public int State;
            public string Uid;
            public int Weapons;
        }
        internal partial class Listing
        {
            public object Cap;
            public int Houses;
            public bool Needed;
            public object Owned;
            public bool Ready;
            public List<CompanionBarracks.Row> Rows = new List<CompanionBarracks.Row>();
        }
    }
}
