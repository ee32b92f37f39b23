using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class SettingWords
    {
        public static string About(string key, string raw) {  return default; }
        public static string Choice(string value) {  return default; }
        public static string Section(string section) {  return default; }
        public static string Title(string key) {  return default; }
    }
}
