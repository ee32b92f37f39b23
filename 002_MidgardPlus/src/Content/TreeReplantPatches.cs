/*
 * Holds three synced settings, FollowSeasons, KeepClear and Species: a flag, a whole number and a
 * text, each null until assigned.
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
    internal static partial class TreeReplantPatches
    {
        public static Synced<bool> FollowSeasons;
        public static Synced<int> KeepClear;
        public static Synced<string> Species;
    }
}
