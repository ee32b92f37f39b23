// Stand-in for the game's world save: a server (or a host) writes its world's persistent ZDOs to
// worlds_local/<world>.db in its save folder. While the game waits, ZDOMan.PrepareSave takes the list of ZDOs to
// write and ZDOExtraData.PrepareSave copies the values of every ZDO in the world; the file is then written from
// that copy, each ZDO with its values in a fixed order.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public partial class ZNet
{
    public void SaveWorld(bool sync)
    {
        if (!IsServer() || ZDOMan.instance == null) return;
        ZDOMan.instance.PrepareSave();
        string path = Path.Combine(Application.persistentDataPath, "worlds_local", m_worldName + ".db");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using (BinaryWriter writer = new BinaryWriter(File.Create(path))) ZDOMan.instance.SaveAsync(writer);
        Debug.Log("ZNet: world saved to " + path);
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
            Dictionary<(System.Type, int), object> values = ZDOExtraData.s_saveValues[zdo.m_uid];
            pkg.Write(values.Count);
            foreach (KeyValuePair<(System.Type, int), object> value in values.OrderBy(v => v.Key.Item1.Name).ThenBy(v => v.Key.Item2))
            {
                pkg.Write(value.Key.Item2);
                pkg.WriteValue(value.Value);
            }
            writer.Write(pkg.GetArray());
        }
        ZDOExtraData.s_saveValues.Clear();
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
}
