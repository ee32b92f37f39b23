using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class Oaths
    {
        public static string Name(int attackers) {  return default; }
        public static int Of(Player person) {  return default; }
        public static bool On;
        public static Action<long, ZPackage> OnAsk;
        public static Action<long, ZPackage> OnResult;
        public static int RecordOf(long sender) {  return default; }
        public static int RecordOf(ZDOID character) {  return default; }
        public static int RecordOf(string personKey) {  return default; }
    }
}
