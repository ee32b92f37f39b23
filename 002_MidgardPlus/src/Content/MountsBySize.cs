using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class MountsBySize
    {
        public static MountKind KindOf(string name) {  return default; }
        public static MountKind Offer(Tameable tame, bool saddled) {  return default; }
        public static bool On;
    }
}
