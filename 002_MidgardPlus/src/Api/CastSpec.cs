/*
 * Holds the settings for one cast as plain public fields with no logic. Element starts as
 * lightning damage and Id starts as an empty string rather than null. Every other field starts at
 * its type's default, so zero counts, radii and speeds are possible, and nothing here checks them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Api
{
    public partial class CastSpec
    {
        public float Ahead;
        public MidgardPlus.Api.CastAim Aim;
        public int Count;
        public float Damage;
        public float Delay;
        public HitData.DamageType Element = HitData.DamageType.Lightning;
        public float Height;
        public bool HitPlayers;
        public string Id = "";
        public MidgardPlus.Api.CastKind Kind;
        public string Look;
        public string Prefab;
        public float Push;
        public float Radius;
        public float Range;
        public float Scale;
        public bool Seeking;
        public Skills.SkillType Skill;
        public float Speed;
        public float Spread;
        public float Stagger;
        public string StatusOnHit;
    }
}
