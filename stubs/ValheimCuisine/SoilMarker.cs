// Stand-in for the mod ValheimCuisine (BrariTo.ValheimCuisine): a soil marker, the networked object a
// soil stroke leaves. Its ZDO holds the soil (VC_SoilIndex), the radius (VC_SoilRadius) and when it was
// placed (VC_SoilTime). Its owner removes it once the ground under its centre has not been cultivated
// for three checks in a row; where there are graphics it draws a disc of the soil's texture.
using System.Collections.Generic;
using UnityEngine;

namespace ValheimCuisine
{
    public sealed class SoilMarker : MonoBehaviour
    {
        /// <summary>The markers in the scene.</summary>
        public static readonly List<SoilMarker> Active = new List<SoilMarker>();
        private const float CheckInterval = 5f;
        private const int ChecksBeforeRemoval = 3;

        private ZNetView m_nview;
        private int _notCultivatedChecks;
        private GameObject _overlay;

        public int SoilIndex { get; private set; }
        public float Radius { get; private set; }
        public long PlacedTicks { get; private set; }
        public SoilDefinition Soil => CultivatorSoils.GetByIndex(SoilIndex);

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            Active.Add(this);
        }

        private void OnDestroy()
        {
            Active.Remove(this);
            DestroyOverlay();
        }

        public void Start()
        {
            Load();
            InvokeRepeating(nameof(CheckStillCultivated), CheckInterval, CheckInterval);
            RebuildOverlay();
        }

        /// <summary>Reads the marker's soil, radius and placing time from its ZDO.</summary>
        public void Load()
        {
            if (!m_nview || !m_nview.IsValid()) return;
            ZDO zdo = m_nview.GetZDO();
            SoilIndex = zdo.GetInt(CultivatorSoils.KeySoilIndex);
            Radius = zdo.GetFloat(CultivatorSoils.KeySoilRadius, 3f);
            PlacedTicks = zdo.GetLong(CultivatorSoils.KeySoilTime);
        }

        /// <summary>Places a marker of the soil: markers whose centre it covers (within half its radius) go first.</summary>
        public static void Create(SoilDefinition soil, Vector3 position, float radius)
        {
            RemoveCovered(position, radius * 0.5f);
            if (!ZNetScene.instance || !ZNet.instance) return;
            GameObject prefab = ZNetScene.instance.GetPrefab(CultivatorSoils.MarkerPrefabName);
            if (!prefab) return;
            GameObject made = Instantiate(prefab, position, Quaternion.identity);
            ZNetView view = made.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return;
            ZDO zdo = view.GetZDO();
            zdo.Set(CultivatorSoils.KeySoilIndex, soil.Index);
            zdo.Set(CultivatorSoils.KeySoilRadius, radius);
            zdo.Set(CultivatorSoils.KeySoilTime, ZNet.instance.GetTime().Ticks);
            made.GetComponent<SoilMarker>().Load();
            CultivatorSoils.Trace(soil.DisplayName + " marker placed at " + position + " with radius " + radius + ".");
        }

        /// <summary>Removes every marker whose centre lies within the reach of the point (on the ground plane).</summary>
        public static void RemoveCovered(Vector3 position, float reach)
        {
            foreach (SoilMarker marker in Active.ToArray())
            {
                if (!marker) continue;
                Vector3 at = marker.transform.position;
                float dx = at.x - position.x, dz = at.z - position.z;
                if (dx * dx + dz * dz <= reach * reach) marker.Remove();
            }
        }

        /// <summary>The newest marker covering the point, if the ground there is still cultivated.</summary>
        public static SoilMarker FindAt(Vector3 position)
        {
            SoilMarker found = null;
            foreach (SoilMarker marker in Active)
            {
                if (!marker || marker.Radius <= 0f) continue;
                Vector3 at = marker.transform.position;
                float dx = at.x - position.x, dz = at.z - position.z;
                if (dx * dx + dz * dz > marker.Radius * marker.Radius) continue;
                if (found == null || marker.PlacedTicks > found.PlacedTicks) found = marker;
            }
            if (found == null) return null;
            Heightmap map = Heightmap.FindHeightmap(position);
            return map && map.IsCultivated(position) ? found : null;
        }

        /// <summary>The owner's check: three checks in a row without cultivated ground under the centre remove the marker.</summary>
        public void CheckStillCultivated()
        {
            if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
            Heightmap map = Heightmap.FindHeightmap(transform.position);
            if (!map) return;
            if (map.IsCultivated(transform.position))
            {
                _notCultivatedChecks = 0;
                return;
            }
            if (++_notCultivatedChecks < ChecksBeforeRemoval) return;
            CultivatorSoils.Trace("Soil marker at " + transform.position + " removed: the ground is no longer cultivated.");
            ZNetScene.instance.Destroy(gameObject);
        }

        /// <summary>Removes the marker with its ZDO (taking ownership first).</summary>
        public void Remove()
        {
            if (!m_nview || !m_nview.IsValid() || !ZNetScene.instance) return;
            m_nview.ClaimOwnership();
            ZNetScene.instance.Destroy(gameObject);
        }

        /// <summary>Draws the soil's disc over the marker, where there are graphics and the overlay is on.</summary>
        public void RebuildOverlay()
        {
            DestroyOverlay();
            SoilDefinition soil = Soil;
            if (!CultivatorSoils.HasGraphics || CultivatorSoils.ShowOverlay?.Value != true || soil == null || !(Radius > 0f)) return;
            _overlay = new GameObject("VC_SoilOverlay");
            _overlay.transform.SetParent(transform, false);
            _overlay.AddComponent<MeshFilter>().sharedMesh = BuildDiscMesh(transform.position, Radius);
            _overlay.AddComponent<MeshRenderer>().sharedMaterial = soil.OverlayMaterial;
        }

        public void DestroyOverlay()
        {
            if (_overlay) Destroy(_overlay);
            _overlay = null;
        }

        /// <summary>A flat disc of the radius around the marker (local space), its texture tiled in world space.</summary>
        public static Mesh BuildDiscMesh(Vector3 center, float radius)
        {
            const int sides = 32;
            float tile = SoilTextures.TileSize?.Value > 0f ? SoilTextures.TileSize.Value : 3f;
            Vector3[] vertices = new Vector3[sides + 1];
            Vector2[] uv = new Vector2[sides + 1];
            int[] triangles = new int[sides * 3];
            vertices[0] = new Vector3(0f, 0.02f, 0f);
            uv[0] = new Vector2(center.x / tile, center.z / tile);
            for (int i = 0; i < sides; i++)
            {
                float angle = i * Mathf.PI * 2f / sides;
                vertices[i + 1] = new Vector3(Mathf.Cos(angle) * radius, 0.02f, Mathf.Sin(angle) * radius);
                uv[i + 1] = new Vector2((center.x + vertices[i + 1].x) / tile, (center.z + vertices[i + 1].z) / tile);
                triangles[i * 3] = 0;
                triangles[i * 3 + 1] = i == sides - 1 ? 1 : i + 2;
                triangles[i * 3 + 2] = i + 1;
            }
            Mesh mesh = new Mesh { name = "VC_SoilDisc" };
            mesh.vertices = vertices;
            mesh.uv = uv;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            return mesh;
        }

        public static void RebuildAllOverlays()
        {
            foreach (SoilMarker marker in Active.ToArray())
                if (marker) marker.RebuildOverlay();
        }
    }
}
