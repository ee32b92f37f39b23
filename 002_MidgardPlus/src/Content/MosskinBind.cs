/*
 * Retarget checks everything before it changes anything: it gathers the creature's bones by name,
 * counts every bone the body's meshes use, and returns false with a reason in note when any is
 * absent, leaving the meshes as they were. Only after that pass does it swap each mesh's bones and
 * root for the creature's, and then it records the creature's x scale in FitScale. Spread_ is a
 * separate report of bone counts per skinned mesh, built for logging.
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
    /// <summary>
    /// Puts the Mosskin's own skinned body onto the creature's skeleton: each bone his meshes name is looked up by name
    /// among the creature's own bones (outside his body), and only when every one is found are the meshes rebound.
    /// </summary>
    internal static partial class MosskinBind
    {
        /// <summary>The scale his body was fitted at.</summary>
        public static float FitScale = 1f;

        /// <summary>
        /// Needs a non-null creature and body; note is always set, on success and on every failure
        /// path.
        /// </summary>
        public static bool Retarget(GameObject creature, GameObject body, out string note)
        {
            // Passing true includes inactive children, so hidden meshes are checked and rebound
            // too.
            SkinnedMeshRenderer[] skins = body.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (skins.Length == 0)
            {
                note = "his body has no skinned mesh";
                return false;
            }

            Dictionary<string, Transform> bones = new Dictionary<string, Transform>(StringComparer.Ordinal);
            foreach (Transform t in creature.GetComponentsInChildren<Transform>(true))
            {
                // IsChildOf is true for the body itself and its descendants, so his own bones
                // never enter the map; when names repeat, the first one met is kept.
                if (!t.IsChildOf(body.transform) && !bones.ContainsKey(t.name))
                {
                    bones[t.name] = t;
                }
            }

            int wanted = 0;
            List<string> missing = new List<string>();
            foreach (SkinnedMeshRenderer skin in skins)
            {
                foreach (Transform bone in skin.bones ?? new Transform[0])
                {
                    wanted++;
                    // A null bone slot still counts as wanted and is reported as "(none)", so it
                    // fails the whole bind.
                    if (bone == null || !bones.ContainsKey(bone.name))
                    {
                        missing.Add(bone != null ? bone.name : "(none)");
                    }
                }
            }

            if (wanted == 0 || missing.Count > 0)
            {
                // Example: 3 missing out of 40 gives "3 of 40 bones not on the creature, first"
                // followed by the first missing name.
                note = wanted == 0 ? "his meshes name no bones" : missing.Count + " of " + wanted + " bones not on the creature, first " + missing[0];
                return false;
            }

            foreach (SkinnedMeshRenderer skin in skins)
            {
                Transform[] mapped = new Transform[skin.bones.Length];
                for (int i = 0; i < mapped.Length; i++)
                {
                    // Every name was checked in the pass above, so this lookup cannot miss.
                    mapped[i] = bones[skin.bones[i].name];
                }

                skin.bones = mapped;
                // The root bone moves only if the creature has one of that name; otherwise the
                // mesh keeps its old root.
                if (skin.rootBone != null && bones.TryGetValue(skin.rootBone.name, out Transform root))
                {
                    skin.rootBone = root;
                }
            }

            // Only the x axis is read, so a creature scaled unevenly is recorded at its x scale.
            FitScale = creature.transform.localScale.x;
            note = wanted + " bones of " + skins.Length + " mesh(es) found on the creature";
            return true;
        }

        /// <summary>How his meshes' bones spread over the creature's skeleton, for the log.</summary>
        public static string Spread_(GameObject creature)
        {
            StringBuilder text = new StringBuilder();
            foreach (SkinnedMeshRenderer skin in creature.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // A mesh whose bones array is null is counted as 0 rather than throwing.
                text.Append(skin.gameObject.name).Append(' ').Append(skin.bones?.Length ?? 0).Append(" bone(s); ");
            }

            // Two meshes give, for example, "Body 40 bone(s); Hair 12 bone(s)." once the trailing
            // "; " is trimmed and a full stop added.
            return text.Length == 0 ? "no skinned meshes." : text.ToString().TrimEnd(' ', ';') + ".";
        }
    }
}
