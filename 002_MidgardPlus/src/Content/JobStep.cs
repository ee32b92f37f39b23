using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    public partial class JobStep
    {
        public static JobStep Brew;
        public static JobStep Collect;
        public static JobStep Fill;
        public static JobStep Fuel;
        public static JobStep Harvest;
        public static JobStep Load;
        public static JobStep None;
        public static JobStep Plant;
        public static MidgardPlus.Content.JobStep Store;
        public static JobStep Tap;
    }
}
