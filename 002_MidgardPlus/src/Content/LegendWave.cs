/*
 * Shockwave settings for a legendary; Looks defaults to an empty array. The lightning sword sets
 * radius 5, stamina 20, share 0.5 and spread 1.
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
    internal partial class LegendWave
    {
        public HitData.DamageType Element;
        public string[] Looks = new string[0];
        public GameObject Made;
        public float Radius;
        public float Share;
        public string Source;
        public float Spread;
        public float Stamina;
    }
}
