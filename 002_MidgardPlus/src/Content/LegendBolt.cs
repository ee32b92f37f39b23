/*
 * Settings for a legendary's bolt, set in LegendDefinitions; the lightning sword uses range 30,
 * speed 60, radius 1.5 and share 0.35.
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
    internal partial class LegendBolt
    {
        public HitData.DamageType Element;
        public GameObject Made;
        public float Radius;
        public float Range;
        public float Share;
        public string Source;
        public float Speed;
    }
}
