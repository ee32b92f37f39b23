using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    public static partial class Supporters
    {
        public static object All;
        public static bool On;
        public static void Run(IEnumerator p0) {  }
    }
}
