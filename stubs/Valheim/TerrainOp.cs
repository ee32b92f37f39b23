// Stand-in for the game's TerrainOp (a terrain stroke placed by a tool piece, with its Settings) and
// TerrainModifier's paint types. A stroke's Awake finds the heightmaps under it, sends the operation
// to each one's terrain compiler, and then destroys itself.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class TerrainOp : MonoBehaviour
{
    public static bool m_forceDisableTerrainOps;
    public Settings m_settings = new Settings();
    private static readonly List<Heightmap> s_maps = new List<Heightmap>();

    public void Awake()
    {
        if (m_forceDisableTerrainOps) return;
        s_maps.Clear();
        Heightmap.FindHeightmap(transform.position, GetRadius(), s_maps);
        foreach (Heightmap map in s_maps)
        {
            TerrainComp compiler = map.GetAndCreateTerrainCompiler();
            if (compiler != null) compiler.ApplyOperation(this);
        }
        // This stub only sends the operation before destroying itself, while the game also plays
        // the stroke's placement effects and spawns its on-placed objects.
        UnityEngine.Object.Destroy(gameObject);
    }

    public float GetRadius() => Mathf.Max(Mathf.Max(m_settings.m_levelRadius, m_settings.m_raiseRadius), Mathf.Max(m_settings.m_smoothRadius, m_settings.m_paintRadius));

    [Serializable]
    public partial class Settings
    {
        public bool m_level;
        public float m_levelRadius;
        public bool m_raise;
        public float m_raiseRadius;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius;
        public bool m_paintCleared;
        public bool m_paintHeightCheck;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius;
        public float m_paintExp = 1f;
        public float m_paintStrength = 1f;
        public AnimationCurve m_paintCurve;
        public bool m_halfOffset;
        public bool m_sides;
        public bool m_rotation;

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_prefabHash);
            pkg.Write(m_level); pkg.Write(m_levelRadius);
            pkg.Write(m_raise); pkg.Write(m_raiseRadius); pkg.Write(m_raiseDelta);
            pkg.Write(m_smooth); pkg.Write(m_smoothRadius);
            pkg.Write(m_paintCleared); pkg.Write(m_paintHeightCheck); pkg.Write((int)m_paintType);
            pkg.Write(m_paintRadius); pkg.Write(m_paintExp); pkg.Write(m_paintStrength);
            pkg.Write(m_halfOffset); pkg.Write(m_sides); pkg.Write(m_rotation);
            pkg.Write(m_levelOffset); pkg.Write(m_smoothPower); pkg.Write(m_square);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_prefabHash = pkg.ReadInt();
            m_level = pkg.ReadBool(); m_levelRadius = pkg.ReadSingle();
            m_raise = pkg.ReadBool(); m_raiseRadius = pkg.ReadSingle(); m_raiseDelta = pkg.ReadSingle();
            m_smooth = pkg.ReadBool(); m_smoothRadius = pkg.ReadSingle();
            m_paintCleared = pkg.ReadBool(); m_paintHeightCheck = pkg.ReadBool(); m_paintType = (TerrainModifier.PaintType)pkg.ReadInt();
            m_paintRadius = pkg.ReadSingle(); m_paintExp = pkg.ReadSingle(); m_paintStrength = pkg.ReadSingle();
            m_halfOffset = pkg.ReadBool(); m_sides = pkg.ReadBool(); m_rotation = pkg.ReadBool();
            m_levelOffset = pkg.ReadSingle(); m_smoothPower = pkg.ReadSingle(); m_square = pkg.ReadBool();
        }
    }
}

public partial class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset, ClearVegetation }
}
