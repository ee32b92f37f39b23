using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class FactionMarkers
    {
        /// <summary>The local player's fame and reputation (the Hearthguard's standing), as the server last answered.</summary>
        public static int FamePoints;
        public static int HearthguardReputation;
        private static float _nextAsk;

        /// <summary>While factions are on, asks the server for the local player's rows every ten seconds; the answer
        /// brings the fame and reputation the factions page shows.</summary>
        public static void Tick()
        {
            if (!Factions.On || Player.m_localPlayer == null || Time.time < _nextAsk)
            {
                return;
            }
            _nextAsk = Time.time + 10f;
            Diplomacy.Ask();
        }
    }
}
