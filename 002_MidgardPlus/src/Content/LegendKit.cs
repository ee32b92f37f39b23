using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class LegendKit
    {
        public static bool Busy(Player player) {  return default; }
        public static GameObject Clone(string name, string source, Color colour, float glow, float lamp) {  return default; }
        public static void Drench(GameObject made, Color tint, float p2) {  }
        public static Material Energy(Color tone) {  return default; }
        public static Vector3 Ground(Vector3 p0) {  return default; }
        public static float Might(ItemDrop.ItemData item) {  return default; }
        public static void Paint(GameObject made, Color eyes, float glow, float p3) {  }
        public static GameObject Prefab(string wolf) {  return default; }
        public static void Repaint(GameObject shown, Color flame, float glow) {  }
        public static float Roll(Player player, ItemDrop.ItemData held, float blastShare) {  return default; }
        public static void Say(Player player, string p1, int p2 = default) {  }
        public static Projectile Shoot(GameObject made, Player player, ItemDrop.ItemData item, Vector3 p3, Vector3 aim, float speed, object p6, float push, float p8) {  return default; }
        public static void Shout(Player player, string p1) {  }
        public static void Tint(Material material, Color fur, float p2) {  }
        private static readonly HarmonyLib.AccessTools.FieldRef<Projectile, Vector3> Vel = SafeAccess.FieldRef<Projectile, Vector3>("m_vel");
        public static ref Vector3 Velocity(Projectile shot) => ref Vel(shot);
        public static void Warn(string p0, Exception ex) {  }
        public static Character Struck(Collider met) {  return default; }
    }
}
