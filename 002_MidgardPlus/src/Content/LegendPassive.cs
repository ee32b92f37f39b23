/*
 * Settings of a legendary's passive: an icon name, an SE_Stats held in Made, a speed, and a damage
 * type with its modifier.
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
    internal partial class LegendPassive
    {
        public string Icon;
        public SE_Stats Made;
        public HitData.DamageModifier Modifier;
        public HitData.DamageType Resist;
        public float Speed;
    }
}
