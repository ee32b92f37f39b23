using UnityEngine;
using UnityEngine.Rendering;

namespace MidgardPlus.Content
{
    /// <summary>How Dainsleif's unclosing cut looks: its shot a thin glowing line, and a slit left a moment on each foe it strikes.</summary>
    internal static partial class DainsleifLooks
    {
        internal const string LineName = "MP_CutLine";
        internal const string SlitName = "MP_DainsleifSlit";

        // How long a slit stays, in seconds, and its width as a share of the foe's size.
        private const float SlitLasts = 0.4f;
        private const float SlitWidth = 0.06f;

        /// <summary>Shapes the cut's shot: the source's own meshes hidden, a line of the width and length in the legend's colour trailing it.</summary>
        public static void CutLine(GameObject made, Color haloColour, float width, float length)
        {
            if (made == null)
            {
                return;
            }
            foreach (MeshRenderer mesh in made.GetComponentsInChildren<MeshRenderer>(true))
            {
                mesh.enabled = false;
            }
            Transform old = made.transform.Find(LineName);
            if (old != null)
            {
                Object.DestroyImmediate(old.gameObject);
            }
            GameObject holder = new GameObject(LineName);
            holder.transform.SetParent(made.transform, false);
            LineRenderer line = Line(holder, haloColour, width);
            line.useWorldSpace = false;
            line.SetPositions(new[] { Vector3.zero, Vector3.back * length });
        }

        /// <summary>A slit across the cut's flight where it struck a foe of that size, gone in a moment.</summary>
        public static void Slit(Vector3 point, Vector3 aim, Color tone, float size)
        {
            Vector3 across = Vector3.Cross(aim, Vector3.up);
            if (across.sqrMagnitude < 0.0001f)
            {
                across = Vector3.right;
            }
            across = across.normalized * (size * 0.5f);
            GameObject holder = new GameObject(SlitName);
            holder.transform.position = point;
            LineRenderer line = Line(holder, tone, SlitWidth * size);
            line.useWorldSpace = true;
            line.SetPositions(new[] { point - across, point + across });
            Object.Destroy(holder, SlitLasts);
        }

        private static LineRenderer Line(GameObject holder, Color tone, float width)
        {
            LineRenderer line = holder.AddComponent<LineRenderer>();
            line.positionCount = 2;
            line.widthMultiplier = width;
            line.numCapVertices = 2;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.sharedMaterial = LegendKit.Energy(tone);
            line.startColor = tone;
            line.endColor = tone;
            return line;
        }
    }
}
