using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal partial class GatesOfDeath
    {
        public object Burst;
        public object Charge;
        public float Cooldown;
        public string Describe(ItemDrop.ItemData item) {  return default; }
        public string Forge(Legend legend) {  return default; }
        public float Gain;
        public object Gate;
        public float Hold;
        public float Lasts;
        public object Made;
        public float Push;
        public float Radius;
        public float Range;
        public float Share;
        public object Sound;
        public object Source;
        public float Speed;
        public float Stamina;
    }
}
