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
    /// "Ride any tame big enough": a creature MidgardPlus does not rig takes the wolf's saddle when its
    /// body stands at least "Ride any tame minimum size" metres tall. One kind is made per creature
    /// and kept; a tame that already wears one keeps it whatever the settings say.
    /// </summary>
    internal static partial class MountsBySize
    {
        internal static Synced<bool> Setting;
        internal static Synced<float> MinSize;

        private static readonly Dictionary<string, MountKind> Sized = new Dictionary<string, MountKind>(StringComparer.Ordinal);

        public static MountKind KindOf(string name) { return name != null && Sized.TryGetValue(name, out MountKind kind) ? kind : null; }

        public static MountKind Offer(Tameable tame, bool saddled)
        {
            Character body = tame != null ? tame.GetComponent<Character>() : null;
            if (body == null || CompanionFight.IsCompanion(body))
            {
                return null;
            }
            string name = Utils.GetPrefabName(tame.gameObject);
            // Measured on the raw body, as the grafted seat is placed on it; each one, as a size mod breeds them apart.
            CapsuleCollider capsule = tame.GetComponent<CapsuleCollider>();
            float tall = capsule != null ? capsule.height * tame.transform.localScale.y : 0f;
            if (!saddled && (!On || tall < (MinSize != null ? MinSize.Value : 0f)) || capsule == null || !Mounts.Kinds.TryGetValue("Wolf", out MountKind wolf))
            {
                return null;
            }
            MountKind kind = KindOf(name);
            if (kind != null)
            {
                return kind;
            }
            kind = new MountKind
            {
                Creature = name, Saddle = wolf.Saddle, Item = wolf.Item, Look = wolf.Look, Grafted = true, Sized = true, MaxTier = wolf.MaxTier,
                Scale = wolf.Scale, Base = wolf.Base, Seat = wolf.Seat, Forward = wolf.Forward, UseRange = wolf.UseRange,
                Top = capsule.center.y + capsule.height * 0.5f, Middle = capsule.center.z,
                Stamina = wolf.Stamina, RunDrain = wolf.RunDrain, SwimDrain = wolf.SwimDrain, Regen = wolf.Regen, RegenHungry = wolf.RegenHungry,
                Jump = wolf.Jump, JumpCost = wolf.JumpCost, Carry = wolf.Carry, Size = 1f, Grown = 1f, Tallest = tall
            };
            Sized[name] = kind;
            return kind;
        }

        public static bool On => Setting != null && Setting.Value;
    }
}
