using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    public partial class LegendWave
    {
        public HitData.DamageType Element;
        public object Looks;
        public GameObject Made;
        public float Radius;
        public float Share;
        public object Source;
        public float Spread;
        public float Stamina;
    }
}
