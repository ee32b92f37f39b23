/*
 * Builds and animates a temporary rope-like line between two characters or fixed points. Link
 * creates a GameObject holding this component and a LineRenderer, picks a material and draws once
 * straight away. After that, LateUpdate redraws the line every frame from the live end positions
 * until it destroys the object. OnDestroy then frees the material the line holds.
 */
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace MidgardPlus.Content
{
    /// <summary>
    /// A sagging, slightly jittering chain between two characters or points.
    /// It goes away when its time runs out, when either end dies, or when the
    /// transform it followed is gone.
    /// </summary>
    internal sealed class LegendChain : MonoBehaviour
    {
        private const int Points = 10;

        internal Character From;
        internal Character To;
        internal Vector3 FromAt;
        internal Vector3 ToAt;
        internal Transform Follow;
        internal float Until;
        internal float Sag = 0.35f;
        internal float Jitter = 0.08f;

        private LineRenderer _line;
        private bool _followed;
        private readonly Vector3[] _points = new Vector3[Points];

        private static Material _rope;
        private static bool _looked;

        internal static LegendChain Link(Character from, Vector3 fromAt, Character to, Vector3 toAt, float life, Color tone, float width)
        {
            if (life <= 0f || (LowSpec.Lighter && life > 4f)) life = Mathf.Min(life, 4f);
            GameObject holder = new GameObject("MP_LegendChain");
            LegendChain chain = holder.AddComponent<LegendChain>();
            chain.From = from;
            chain.To = to;
            chain.FromAt = fromAt;
            chain.ToAt = toAt;
            chain.Until = Time.time + Mathf.Max(0.1f, life);
            LineRenderer line = holder.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = Points;
            line.widthMultiplier = width;
            line.numCapVertices = 2;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.sharedMaterial = Rope(tone);
            line.startColor = tone;
            line.endColor = tone;
            chain._line = line;
            chain.Draw();
            return chain;
        }

        // The harpoon's rope material where the game has it, otherwise a plain energy material.
        private static Material Rope(Color tone)
        {
            // The prefab lookup runs only once per session. If it finds no rope material, every
            // later chain uses the energy material.
            if (!_looked)
            {
                _looked = true;
                GameObject harpooned = PrefabManager.Instance.GetPrefab("vfx_Harpooned");
                LineRenderer line = harpooned != null ? harpooned.GetComponentInChildren<LineRenderer>(true) : null;
                if (line != null && line.sharedMaterial != null)
                {
                    // Each chain gets its own copy of the cached rope, so tinting one chain never
                    // changes another, and OnDestroy can destroy it.
                    _rope = new Material(line.sharedMaterial);
                    _rope.name = "MP_LegendChainRope";
                }
            }
            Material material = _rope != null ? new Material(_rope) : LegendKit.Energy(tone);
            LegendKit.Tint(material, tone, 2.5f);
            return material;
        }

        private Vector3 Head()
        {
            if (From == null || From.IsDead()) return FromAt;
            return From.GetCenterPoint();
        }

        private Vector3 Tail()
        {
            if (Follow != null)
            {
                // Seeing Follow once marks the chain as tied to it, so LateUpdate ends the chain
                // when that transform is destroyed. Follow takes precedence over To.
                _followed = true;
                return Follow.position;
            }
            if (To == null || To.IsDead()) return ToAt;
            return To.GetCenterPoint();
        }

        private void Draw()
        {
            if (_line == null) return;
            Vector3 head = Head();
            Vector3 tail = Tail();
            // Saving the ends means a chain whose character dies or is lost stays where that end
            // was last seen.
            FromAt = head;
            ToAt = tail;
            for (int i = 0; i < Points; i++)
            {
                float t = i / (float)(Points - 1);
                Vector3 point = Vector3.Lerp(head, tail, t);
                // The drop is sin(t·π)·Sag: zero at both ends and largest in the middle. At t =
                // 4/9 it is about 0.98 × 0.35 ≈ 0.34.
                point.y -= Mathf.Sin(t * Mathf.PI) * Sag;
                // Only the inner points shake, so the ends stay fixed on their targets.
                if (i > 0 && i < Points - 1 && Jitter > 0f) point += Random.insideUnitSphere * Jitter;
                _points[i] = point;
            }
            _line.SetPositions(_points);
        }

        private void LateUpdate()
        {
            // A null From or To does not end the chain, but a dead one does.
            bool gone = (From != null && From.IsDead())
                || (To != null && To.IsDead())
                || (_followed && Follow == null);
            if (Time.time > Until || gone)
            {
                Destroy(gameObject);
                return;
            }
            Draw();
        }

        private void OnDestroy()
        {
            if (_line != null && _line.sharedMaterial != null) Destroy(_line.sharedMaterial);
        }
    }
}
