/*
 * Settings for a legendary's storm of shafts; Height defaults to 24, and every other field starts
 * at zero or null until a definition sets it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal partial class LegendRain
    {
        public float Chance;
        public float Height = 24f;
        public GameObject Made;
        public float Radius;
        public int Shafts;
        public float Spread;
    }
}
