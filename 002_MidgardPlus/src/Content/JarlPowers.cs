using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class JarlPowers
    {
        public static Vector3 Flat(Vector3 p0, Vector3 forward) {  return default; }
        public static HitData.DamageTypes Of(object fire, object p1) {  return default; }
        public static void Show(string look, Vector3 at, Vector3 forward) {  }
        public static void Strike(Player player, ItemDrop.ItemData held, Character character, HitData.DamageTypes damage, float p4, float p5, Vector3 p6) {  }
    }
}
