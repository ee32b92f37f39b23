using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Hrodvitnir's Fenrir's breath: a wolf of fire (<see cref="Made"/>, shaped from <see cref="Wolf"/>) rises
    /// beside the bearer and breathes a cone of fire for <see cref="Lasts"/> seconds, with one rising blast.
    /// Its look, reach, blast and cone grow with the bow.
    /// </summary>
    internal partial class FenrirBreath
    {
        public string Wolf = "Wolf";
        public string Look = "";
        public string Rise = "";
        public string Howl = "";
        public string Start = "";
        public string Blast = "";
        public string Jet = "";
        public string Vanish = "";
        public string End = "";
        public float Size = 1.5f;
        public float Health = 400f;
        public float Glow = 3f;
        public float Lamp = 6f;
        public float Hold = 0.6f;
        public float Reach = 2.5f;
        public float Seek = 14f;
        public float Lasts = 8f;
        public float BlastRadius = 5f;
        public float BlastShare = 0.6f;
        public float Push = 40f;
        public float Every = 0.25f;
        public float Share = 0.15f;
        public Color Eyes = new Color(1f, 0.45f, 0.1f, 1f);
        public Color Fur = new Color(0.12f, 0.1f, 0.1f, 1f);
        public Color Flame = new Color(1f, 0.4f, 0.08f, 1f);
        /// <summary>The fire a caught foe takes again as a burn.</summary>
        public float Burn = 4f;
        /// <summary>The wolf, once built.</summary>
        public GameObject Made;

        /// <summary>How grown the bow is, 0 to 1.</summary>
        public float Growth(ItemDrop.ItemData held) => Mathf.Clamp01(LegendGrowth.Grown(held));

        /// <summary>The size of the fire's look.</summary>
        public float LookOf(ItemDrop.ItemData held) => LegendGrowth.Loud(held);

        /// <summary>How far the breath reaches.</summary>
        public float RangeOf(ItemDrop.ItemData held) => Seek * LegendGrowth.Reach(held);

        /// <summary>The rising blast's radius.</summary>
        public float BlastOf(ItemDrop.ItemData held) => BlastRadius * LegendGrowth.Reach(held);

        /// <summary>The breath cone's full angle, wider as the bow grows.</summary>
        public float AngleOf(ItemDrop.ItemData held) => Mathf.Lerp(40f, 70f, Growth(held));
    }
}
