/*
 * A plain record of public float, string, bool and Color fields with no methods; numbers start at
 * zero and strings at null until whoever creates it fills them.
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
    internal partial class FireName
    {
        public float Ahead;
        public float Cooldown;
        public float Glow;
        public float Hold;
        public float Lasts;
        public float Lift;
        public string Look;
        public bool Runes;
        public float Scale;
        public string Sound;
        public string Text;
        public Color Tint;
    }
}
