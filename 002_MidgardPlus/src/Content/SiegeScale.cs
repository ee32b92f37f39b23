using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class SiegeScale
    {
        /// <summary>The tributes the person may still pay the faction today (the treaties' daily limit).</summary>
        public static int TributesLeft(string personKey, int faction) => Diplomacy.GiftsLeft(personKey, faction);
    }
}
