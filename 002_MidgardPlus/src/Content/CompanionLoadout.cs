using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>"Companion gear": what a companion wears and what a player carries that would fit it.</summary>
    internal static partial class CompanionLoadout
    {
        /// <summary>An item a companion could take in hand: a weapon or a shield.</summary>
        public static bool Fits(ItemDrop.ItemData it) { return CompanionGear.Wearable(it); }
        public static char Mode(Character companion) {  return default; }

        public static bool NoWeapons(Character character) {  return default; }
        /// <summary>The gear window opens while "Companion gear" is on.</summary>
        public static bool On => CompanionGear.On;
    }
}
