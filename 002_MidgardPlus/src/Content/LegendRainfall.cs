using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal partial class LegendRainfall : MonoBehaviour
    {
        public static HitData.DamageTypes Bite;
        public void Call(int many, float wide, Player player, HitData.DamageTypes p3, float p4) {  }
        public static object Chance;
        public static object Height;
        public static object Radius;
        public static object Shaft;
        public static object Shafts;
    }
}
