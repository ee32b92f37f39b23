using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class DungeonRooms
    {
        public static Synced<int> AshlandsForts;
        public static Synced<int> BurialChambers;
        public static Synced<int> FrostCaves;
        public static Synced<int> GrowthPerBoss;
        public static Synced<int> InfestedMines;
        public static Synced<int> SunkenCrypts;
    }
}
