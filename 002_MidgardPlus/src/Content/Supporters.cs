using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class Supporters
    {
        public static List<Supporter> All = new List<Supporter>();
        internal sealed class Supporter { public string Name; }
        public static bool On;
        public static void Run(System.Collections.IEnumerator routine) {  }
    }
}
