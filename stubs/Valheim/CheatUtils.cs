// Stand-in for the game's CheatUtils: marks objects and items made while cheating, in their ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class CheatUtils
{
    public static bool IsCheated(ZDO zdo) => zdo != null && zdo.GetBool(ZDOVars.s_cheated);
    public static void SetCheated(ZDO zdo, bool cheated) { if (zdo != null) zdo.Set(ZDOVars.s_cheated, cheated); }

    /// <summary>A newly made item drop carries the cheat mark of what it came from (ItemDrop.OnCreateNew).</summary>
    internal static void MarkNew(ItemDrop drop, bool cheated)
    {
        if (drop == null) return;
        drop.m_itemData.m_cheated = cheated;
        ZNetView view = drop.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null) SetCheated(view.GetZDO(), cheated);
    }
}
