using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class CompanionSense
    {
        public static object A(string p0) {  return default; }
        public static bool Hazard(Vector3 position) {  return default; }
        public static bool IsAfter(Character target, Character character, Player p2) {  return default; }
        public static Character NearestAfter(Character character, Vector3 position, float range, Player player) {  return default; }
        public static Character NearestThreat(Character character, Vector3 position, float p2, Player leader, bool p4) {  return default; }
        public static bool OwnerCanAccess(Vector3 position, long ownerId) {  return default; }
        public static bool OwnerCanUse(Container feeder, long ownerId) {  return default; }
        public static long OwnerId(ZNetView nview) {  return default; }
        public static string Plain(string name) {  return default; }
    }
}
