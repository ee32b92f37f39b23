// Stand-in for the game's world save: a server (or a host) writes its world to worlds_local/<world>.db in its save
// folder: the world's clock, the zones whose content was made, and its persistent ZDOs. While the game waits,
// ZDOMan.PrepareSave takes the list of ZDOs to write and ZDOExtraData.PrepareSave copies the values of every ZDO in
// the world; the ZDOs are then written from that copy, each with its values in a fixed order. A server that starts a
// world with a save reads it back (ZNet.World.cs): the clock goes on from the saved time, and the ZDOs become this
// session's, each with its object made through the scene (one of an unknown prefab is dropped).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public partial class ZNet
{
    private static string WorldPath => Path.Combine(Application.persistentDataPath, "worlds_local", m_worldName + ".db");

    public void SaveWorld(bool sync)
    {
        if (!IsServer() || ZDOMan.instance == null) return;
        ZDOMan.instance.PrepareSave();
        Directory.CreateDirectory(Path.GetDirectoryName(WorldPath));
        using (BinaryWriter writer = new BinaryWriter(File.Create(WorldPath)))
        {
            writer.Write(GetTimeSeconds());
            ZoneSystem.instance.SaveZones(writer);
            ZDOMan.instance.SaveAsync(writer);
        }
        Debug.Log("ZNet: world saved to " + WorldPath);
    }

    /// <summary>Reads the world's save back, when it has one.</summary>
    private void LoadWorld()
    {
        if (!File.Exists(WorldPath)) return;
        using (BinaryReader reader = new BinaryReader(File.OpenRead(WorldPath)))
        {
            SetNetTime(reader.ReadDouble());
            ZoneSystem.instance.LoadZones(reader);
            ZDOMan.instance.Load(reader);
        }
        Debug.Log("ZNet: world loaded from " + WorldPath);
    }
}

public partial class ZDOMan
{
    private List<ZDO> m_saveZDOs = new List<ZDO>();

    public void PrepareSave()
    {
        m_saveZDOs = m_objectsByID.Values.Where(z => z.Persistent).ToList();
        ZDOExtraData.PrepareSave();
    }

    public void SaveAsync(BinaryWriter writer)
    {
        writer.Write(m_saveZDOs.Count);
        foreach (ZDO zdo in m_saveZDOs.OrderBy(z => z.m_uid.UserID).ThenBy(z => z.m_uid.ID))
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(zdo.m_uid);
            pkg.Write(zdo.GetPrefab());
            pkg.Write(zdo.GetPosition());
            pkg.Write(zdo.GetRotation());
            ZDO.WriteValues(pkg, ZDOExtraData.s_saveValues[zdo.m_uid].OrderBy(v => v.Key.Item1.Name).ThenBy(v => v.Key.Item2).ToList());
            byte[] data = pkg.GetArray();
            writer.Write(data.Length);
            writer.Write(data);
        }
        ZDOExtraData.s_saveValues.Clear();
    }

    /// <summary>The saved ZDOs, owned by this session, each with its object; one whose prefab the scene does not know is dropped.</summary>
    public void Load(BinaryReader reader)
    {
        for (int count = reader.ReadInt32(); count > 0; count--)
        {
            ZDO zdo = ZDO.Load(new ZPackage(reader.ReadBytes(reader.ReadInt32())));
            zdo.SetOwnerInternal(m_sessionID);
            m_objectsByID[zdo.m_uid] = zdo;
            if (!ZNetScene.instance.CreateObject(zdo)) m_objectsByID.Remove(zdo.m_uid);
        }
    }
}

public static partial class ZDOExtraData
{
    /// <summary>The copy of the ZDOs' values a save is written from.</summary>
    internal static readonly Dictionary<ZDOID, Dictionary<(System.Type, int), object>> s_saveValues = new Dictionary<ZDOID, Dictionary<(System.Type, int), object>>();

    public static void PrepareSave()
    {
        s_saveValues.Clear();
        foreach (ZDO zdo in ZDOMan.instance.AllZDOs()) s_saveValues[zdo.m_uid] = zdo.CopyValues();
    }
}

public partial class ZDO
{
    internal Dictionary<(System.Type, int), object> CopyValues() => new Dictionary<(System.Type, int), object>(m_values);

    /// <summary>A saved ZDO as SaveAsync wrote it.</summary>
    internal static ZDO Load(ZPackage pkg)
    {
        ZDO zdo = new ZDO(pkg.ReadZDOID(), Vector3.zero) { m_prefab = pkg.ReadInt(), m_position = pkg.ReadVector3(), m_rotation = pkg.ReadQuaternion() };
        zdo.ReadValues(pkg);
        return zdo;
    }
}
