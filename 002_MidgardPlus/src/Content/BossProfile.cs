using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// One of the mod's bosses as the boss director stages it: its id (sent in every cue), the prefab copy it stands
    /// as, its name, the health shares its second and third stages open at, how long a set piece keeps it unhurt, and
    /// how hard its strikes hit. Live says whether its own feature is on.
    /// </summary>
    internal partial class BossProfile
    {
        public string Id;
        public string Prefab;
        public string NameKey;
        public float SecondAt = 0.66f;
        public float ThirdAt = 0.33f;
        public float SetPieceSeconds = 4f;
        public Func<float> StrikeDamage = () => 40f;
        public Func<bool> Alive;

        public bool Live() => Alive != null && Alive();

        /// <summary>The boss's name as the player reads it.</summary>
        public string Name() => Loc.T(NameKey);
    }
}
