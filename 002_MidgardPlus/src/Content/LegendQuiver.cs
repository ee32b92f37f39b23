/*
 * Arrow settings for a legendary bow; the bow's factory fills one of these for its bolts and
 * another for its beam. Trails starts as an empty array, never null, unless replaced.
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
    internal partial class LegendQuiver
    {
        public UnityEngine.Color Body;
        public float Drop;
        public float Glow;
        public float Long;
        public GameObject Made;
        public float Radius;
        public string Source;
        public float Speed;
        public float Thin;
        public UnityEngine.Color Tint;
        public string[] Trails = new string[0];
    }
}
