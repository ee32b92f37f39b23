using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class CreatureMover
    {
        public static bool Move(Character character, Vector3 spot, Quaternion rotation) {  return default; }
    }
}
