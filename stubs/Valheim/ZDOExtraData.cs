// Stand-in for the game's ZDOExtraData (finds the ZDOs that hold a value under a key hash, by the
// value's type), a ZDO's network flags and zone, ZNetView's object type, ZNetPeer's player id, and
// ObjectDB's lookup of a tool piece's terrain stroke.
using System;
using System.Collections.Generic;
using System.Linq;

public static partial class ZDOExtraData
{
    public enum Type { Float, Vec3, Quat, Int, Long, String, ByteArray }

    public static List<ZDOID> GetAllZDOIDsWithHash(Type type, int hash) =>
        ZDOMan.instance == null ? new List<ZDOID>() : ZDOMan.instance.AllZDOs().Where(z => z.HasValue(type, hash)).Select(z => z.m_uid).ToList();
}

public partial class ZDO
{
    /// <summary>A ZDO's network flags: how its peers treat it.</summary>
    public ZDO.ObjectType Type { get; set; }
    public bool Distant { get; set; }

    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public Vector2s GetSector() => ZoneSystem.GetZone(m_position);

    internal bool HasValue(ZDOExtraData.Type type, int hash) => m_values.ContainsKey((type switch
    {
        ZDOExtraData.Type.Float => typeof(float),
        ZDOExtraData.Type.Vec3 => typeof(UnityEngine.Vector3),
        ZDOExtraData.Type.Quat => typeof(UnityEngine.Quaternion),
        ZDOExtraData.Type.Int => typeof(int),
        ZDOExtraData.Type.Long => typeof(long),
        ZDOExtraData.Type.String => typeof(string),
        _ => typeof(byte[]),
    }, hash));
}

public partial class ZNetView : UnityEngine.MonoBehaviour
{
    public ZDO.ObjectType m_type;
}

public partial class ZNetPeer
{
    public long m_playerID;
}

public partial class ObjectDB : UnityEngine.MonoBehaviour
{
    /// <summary>The terrain stroke of a tool piece, found by the piece's prefab hash among the build tools' pieces.</summary>
    public bool TryGetTerrainOp(int hash, out TerrainOp op)
    {
        op = null;
        foreach (UnityEngine.GameObject item in m_items)
        {
            PieceTable table = item != null ? item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
            if (table == null) continue;
            foreach (UnityEngine.GameObject piece in table.m_pieces)
                if (piece != null && piece.name.GetStableHashCode() == hash && (op = piece.GetComponent<TerrainOp>()) != null) return true;
        }
        return false;
    }
}
