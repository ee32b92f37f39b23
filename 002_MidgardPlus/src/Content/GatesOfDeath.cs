using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    public partial class GatesOfDeath
    {
        public object Burst;
        public object Charge;
        public object Cooldown;
        public string Describe(ItemDrop.ItemData item) {  return default; }
        public string Forge(Legend legend) {  return default; }
        public object Gain;
        public object Gate;
        public object Hold;
        public object Lasts;
        public object Made;
        public object Push;
        public object Radius;
        public object Range;
        public object Share;
        public object Sound;
        public object Source;
        public object Speed;
        public object Stamina;
    }
}
