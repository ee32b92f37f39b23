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
    /// "Mount size": a saddled mount stands at its kind's Size times its own scale, and with "Mount growth
    /// with level" it grows toward Grown as its riding level rises; never taller than Tallest metres. With
    /// Mounts or the setting off it is its own size again.
    /// </summary>
    internal static partial class MountSize
    {
        internal static Synced<bool> Setting;
        internal static Synced<bool> Growth;

        /// <summary>Each tracked mount's own scale, by its id.</summary>
        private static readonly Dictionary<int, Vector3> Own = new Dictionary<int, Vector3>();
        private static bool _fresh;

        public static void Cheer(Rideable rideable) {  }
        public static string Describe(Rideable rideable) {  return default; }

        /// <summary>Sets the mount's size; true when it grew.</summary>
        public static bool Fit(Rideable rideable)
        {
            if (rideable?.Body == null || rideable.Tame == null)
            {
                return false;
            }
            Transform body = rideable.Body.transform;
            if (!Own.TryGetValue(rideable.Id, out Vector3 own))
            {
                own = body.localScale;
                Own[rideable.Id] = own;
            }
            MountKind kind = rideable.Kind;
            float factor = 1f;
            if (Mounts.Saddled(rideable.Tame) && Setting != null && Setting.Value && kind.Size > 0f)
            {
                factor = kind.Size;
                if (Growth != null && Growth.Value && kind.Grown > kind.Size)
                {
                    factor += (kind.Grown - kind.Size) * Mounts.Level(Mounts.Ridden(rideable)) / Mounts.MaxLevel;
                }
                CapsuleCollider capsule = rideable.Body.GetComponent<CapsuleCollider>();
                float tall = capsule != null ? capsule.height * own.y : 0f;
                if (kind.Tallest > 0f && tall > 0f)
                {
                    factor = Mathf.Min(factor, Mathf.Max(1f, kind.Tallest / tall));
                }
            }
            float before = body.localScale.y;
            body.localScale = own * factor;
            return body.localScale.y > before + 0.001f;
        }

        public static void Forget(Rideable rideable)
        {
            if (rideable != null)
            {
                Own.Remove(rideable.Id);
            }
        }

        /// <summary>A mount was tracked: sizes are set again on the next settle.</summary>
        public static void Fresh() { _fresh = true; }

        public static void Settle(List<Rideable> live)
        {
            if (!_fresh)
            {
                return;
            }
            _fresh = false;
            foreach (Rideable rideable in live)
            {
                Fit(rideable);
            }
        }
    }
}
