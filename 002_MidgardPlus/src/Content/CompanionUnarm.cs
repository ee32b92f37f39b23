/*
 * State returns the default char for every companion passed, including null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class CompanionUnarm
    {
        public static char State(Character companion) {  return default; }
    }
}
