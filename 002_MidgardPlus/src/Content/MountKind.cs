/*
 * A plain data holder for one mount kind: strings naming a creature, saddles, a station, a seat
 * bone and text keys, plus float tunings, flags, a tint, a hitch offset and a Jotunn crafting
 * recipe. Apart from BaseSaddle and Recipe, every field starts at its type's default until other
 * code fills it.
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
    internal partial class MountKind
    {
        /// <summary>The rider's pose on the saddle; null leaves the saddle's own.</summary>
        public string Animation;
        public float Base;
        /// <summary>The game's own saddle a grafted saddle is shaped from.</summary>
        public string BaseSaddle = "SaddleLox";
        public float Carry;
        public string Creature;
        public string DescKey;
        public float Forward;
        public bool Grafted;
        public float Grown;
        /// <summary>
        /// An unset Hitch is Vector3.zero.
        /// </summary>
        public Vector3 Hitch;
        public ItemDrop Item;
        public float Jump;
        public float JumpCost;
        public GameObject Look;
        public int MaxTier;
        public float Middle;
        public string NameKey;
        public bool Pulls;
        /// <summary>
        /// Starts empty, not null, so code walking the recipe needs no null check.
        /// </summary>
        public RequirementConfig[] Recipe = new RequirementConfig[0];
        public float Regen;
        public float RegenHungry;
        public float Run;
        public float RunDrain;
        public float RunTurn;
        public string Saddle;
        public float Scale;
        public float Seat;
        public string SeatBone;
        public float Size;
        public bool Sized;
        public float Stamina;
        public string Station;
        public int StationLevel;
        public float SwimDrain;
        public float Tallest;
        /// <summary>
        /// An unset Color is (0, 0, 0, 0), which is transparent black.
        /// </summary>
        public Color Tint;
        public float Top;
        public float Turn;
        public float UseRange;
        public float Walk;
    }
}
