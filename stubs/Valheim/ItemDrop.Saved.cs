// Stand-in for the game's ItemDrop keeping an item in a ZDO: its stack, quality, variant, durability and
// custom data under the ZDO's keys (with an index, under keys of their own, so one ZDO can keep several), read back
// onto an item of the same kind.
using UnityEngine;

public partial class ItemDrop
{
    public static void SaveToZDO(ItemData itemData, ZDO zdo) => SaveToZDO(-1, itemData, zdo);
    public static void LoadFromZDO(ItemData itemData, ZDO zdo) => LoadFromZDO(-1, itemData, zdo);

    public static void SaveToZDO(int index, ItemData itemData, ZDO zdo)
    {
        string at = index < 0 ? "" : index + "_";
        zdo.Set(at + "durability", itemData.m_durability);
        zdo.Set(at + "stack", itemData.m_stack);
        zdo.Set(at + "quality", itemData.m_quality);
        zdo.Set(at + "variant", itemData.m_variant);
        zdo.Set(at + "dataCount", itemData.m_customData.Count);
        int i = 0;
        foreach (var pair in itemData.m_customData)
        {
            zdo.Set(at + "data_" + i, pair.Key);
            zdo.Set(at + "data__" + i++, pair.Value);
        }
    }

    public static void LoadFromZDO(int index, ItemData itemData, ZDO zdo)
    {
        string at = index < 0 ? "" : index + "_";
        itemData.m_durability = zdo.GetFloat(at + "durability", itemData.m_durability);
        itemData.m_stack = zdo.GetInt(at + "stack", itemData.m_stack);
        itemData.m_quality = zdo.GetInt(at + "quality", itemData.m_quality);
        itemData.m_variant = zdo.GetInt(at + "variant", itemData.m_variant);
        itemData.m_customData.Clear();
        for (int i = 0, n = zdo.GetInt(at + "dataCount", 0); i < n; i++)
            itemData.m_customData[zdo.GetString(at + "data_" + i)] = zdo.GetString(at + "data__" + i);
    }
}
