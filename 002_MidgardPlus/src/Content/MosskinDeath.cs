/*
 * Recognises the Mosskin by prefab name. When he dies, it hides every renderer on the ragdoll,
 * copies his live body under it, shows that copy again and stops its animators.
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
    /// <summary>The Mosskin's fall: his ragdoll wears his own body, and the troll's parts on it are hidden.</summary>
    internal static partial class MosskinDeath
    {
        /// <summary>
        /// A null Humanoid answers false before its prefab name is read.
        /// </summary>
        public static bool IsMosskin(Humanoid who) => who != null && Utils.GetPrefabName(who.gameObject) == Mosskin.PrefabName;

        public static void Dress(Humanoid who, Ragdoll ragdoll)
        {
            Transform body = who.transform.Find("MosskinBody");
            // Transform.Find with a plain name looks only at direct children; the second check
            // stops a repeat call from dressing the ragdoll twice.
            if (body == null || ragdoll.transform.Find("MosskinBody") != null)
            {
                return;
            }

            foreach (Renderer r in ragdoll.GetComponentsInChildren<Renderer>(true))
            {
                // Done before the copy is made, so only the ragdoll's own renderers are hidden.
                r.forceRenderingOff = true;
            }

            GameObject worn = UnityEngine.Object.Instantiate(body.gameObject, ragdoll.transform, false);
            worn.name = "MosskinBody";
            // Copied from the living creature, so a grown or shrunk Mosskin falls at his own size.
            worn.transform.localScale = who.transform.localScale;
            foreach (Renderer r in worn.GetComponentsInChildren<Renderer>(true))
            {
                // Set explicitly, because the copy carries over whatever render state the living
                // body's renderers had.
                r.forceRenderingOff = false;
            }

            foreach (Animator a in worn.GetComponentsInChildren<Animator>(true))
            {
                a.enabled = false;
            }

            Plugin.Detail("Mosskin: his ragdoll wears his own body.");
        }
    }
}
