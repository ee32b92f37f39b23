using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal partial class BloodDraw
    {
        public string Ammo;
        public bool Carrying(Player player) {  return default; }
        public float Cost;
        public static bool On;
    }
}
