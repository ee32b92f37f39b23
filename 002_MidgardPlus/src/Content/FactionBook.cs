using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class FactionBook
    {
        public static bool Active(int faction) {  return default; }
        public static bool AtWar(int faction, int defenders) {  return default; }
        public static bool FriendTo(int p0, int p1) {  return default; }
        public static string[] Groups = new string[0];
        public static bool Grows(int p0) {  return default; }
        public static bool IsNew(int other) {  return default; }
        public static bool MoreOn;
        public static string Name(int faction) {  return default; }
        public static int Parse(string offeringRaw) {  return default; }
        public static bool Refuses(int id, int sworn) {  return default; }
        public static int Relation(int fa, int fb) {  return default; }
        public static bool Valid(int faction) {  return default; }
    }
}
