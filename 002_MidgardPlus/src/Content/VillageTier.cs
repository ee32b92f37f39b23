using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    public partial class VillageTier
    {
        public static int Hamlet;
        public static int Stronghold;
        public static int Town;
        public static int Village;
    }
}
