using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The Mosskin boss: a copy of the game's troll under his own name ("MP_Mosskin"), his health from the setting, a
    /// body of his own ("MosskinBody": blank placeholder art, its parts named "MosskinOn_...", and his own animator
    /// controller with Moving, Smash, Roar and Die) that MosskinLife puts on him and drives.
    /// </summary>
    internal static partial class Mosskin
    {
        internal const string PrefabName = "MP_Mosskin";
        internal const string BaseName = "Troll";

        internal static Synced<bool> Enabled;
        internal static Synced<float> Size;

        public static bool On => Enabled is { Value: true };

        /// <summary>The size the setting asks for.</summary>
        public static float BodyScale => Size?.Value ?? 1.3f;

        public static void Register()
        {
            GameObject made = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BaseName);
            if (made == null)
            {
                Plugin.Log.LogWarning("The Mosskin could not be made: the game has no " + BaseName + " to make him from.");
                return;
            }

            Humanoid body = made.GetComponent<Humanoid>();
            if (body != null)
            {
                body.m_name = Loc.Token("mosskin_name");
                body.m_health = Health?.Value ?? 5000f;
                body.m_boss = true;
            }

            GameObject own = new GameObject("MosskinBody");
            own.transform.SetParent(made.transform, false);
            foreach (string part in new[] { "MosskinOn_Moss", "MosskinOn_Bark" })
            {
                GameObject piece = new GameObject(part);
                piece.transform.SetParent(own.transform, false);
                piece.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            }

            Animator animator = own.AddComponent<Animator>();
            animator.runtimeAnimatorController = new RuntimeAnimatorController { name = "MP_Mosskin_Controller" };
            animator.parameters = new[]
            {
                new AnimatorControllerParameter { name = "Moving", type = AnimatorControllerParameterType.Bool },
                new AnimatorControllerParameter { name = "Smash", type = AnimatorControllerParameterType.Trigger },
                new AnimatorControllerParameter { name = "Roar", type = AnimatorControllerParameterType.Trigger },
                new AnimatorControllerParameter { name = "Die", type = AnimatorControllerParameterType.Trigger },
            };

            made.AddComponent<MosskinLife>();
            PrefabManager.Instance.AddPrefab(made);
        }
    }
}
