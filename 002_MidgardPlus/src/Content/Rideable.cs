/*
 * Holds the state kept for one rideable creature: its character, tameable, saddle and network
 * view, its walk, run, turn and jump values, and its base stamina, drain and regen figures before
 * settings scale them. It is plain data with no behaviour of its own.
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
    internal partial class Rideable
    {
        public float BaseStamina;
        /// <summary>The saddle's own run and swim drain and fed regen, before the settings scale them.</summary>
        public float BaseRunDrain, BaseSwimDrain, BaseRegen;
        public Character Body;
        public int Id;
        public object JumpForce;
        public float JumpForward;
        public MountKind Kind;
        public bool Mine;
        public float RunSpeed;
        public float RunTurnSpeed;
        public Sadle Saddle;
        public float Speed;
        public Tameable Tame;
        public bool Tuned;
        public float TurnSpeed;
        public ZNetView View;
    }
}
