/*
 * Gives TameAny a shared On flag, a Refusal enum of six outcomes, and a Ready check that always
 * answers Off with no tameable.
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
    internal static partial class TameAny
    {
        public static bool On;
        public static Refusal Ready(Character creature, out Tameable tame) { tame = null; return Refusal.Off; }
        internal enum Refusal { Granted, Off, Kept, Shy, Reshaped, Named }
    }
}
