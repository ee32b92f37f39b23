/*
 * Builds a drawn-only copy of a prefab. CopyLooks walks every MeshRenderer under the source and
 * keeps each one whose chain of objects up to the source root is active and that sits within reach
 * of that root. It rebuilds each kept renderer as a bare object with the same mesh and material
 * under the target. Active checks the chain, and the source is only read.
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
    internal static partial class VehicleLooks
    {
        /// <summary>
        /// Copies the drawn parts of a prefab (each active mesh renderer within reach of its root, with its mesh and
        /// materials) under a transform, at the same local places: the look without the piece's workings.
        /// </summary>
        public static void CopyLooks(GameObject source, Transform transform, float reach)
        {
            if (source == null || transform == null)
            {
                return;
            }

            // Passing true also returns renderers on inactive objects, which is why the active
            // checks below are needed.
            foreach (MeshRenderer r in source.GetComponentsInChildren<MeshRenderer>(true))
            {
                Transform part = r.transform;
                if (!part.gameObject.activeSelf || !Active(part, source.transform))
                {
                    continue;
                }

                // This is measured in the source's local space, so the source's scale counts: a
                // part 10 m away on a source scaled 2 gives 5.
                Vector3 local = source.transform.InverseTransformPoint(part.position);
                if (local.magnitude > reach)
                {
                    continue;
                }

                GameObject copy = new GameObject(part.name);
                copy.transform.SetParent(transform, false);
                copy.transform.localPosition = local;
                copy.transform.localRotation = Quaternion.Inverse(source.transform.rotation) * part.rotation;
                // lossyScale is the part's world scale, so any scale of the source is included.
                copy.transform.localScale = part.lossyScale;
                MeshFilter mesh = part.GetComponent<MeshFilter>();
                if (mesh != null)
                {
                    copy.AddComponent<MeshFilter>().sharedMesh = mesh.sharedMesh;
                }

                Renderer drawn = copy.AddComponent<MeshRenderer>();
                drawn.sharedMaterial = r.sharedMaterial;
                drawn.enabled = true;
            }
        }

        private static bool Active(Transform part, Transform root)
        {
            for (Transform t = part; t != null && t != root; t = t.parent)
            {
                if (!t.gameObject.activeSelf)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
