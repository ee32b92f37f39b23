using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    public partial class JobKind
    {
        public static JobKind Cook;
        public static int Gardener;
        public static int None;
    }
}
