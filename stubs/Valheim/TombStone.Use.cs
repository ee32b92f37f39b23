// Stand-in for the game's TombStone in use: the grave a player leaves where they died. It holds the owner's id and
// name and the time of death (set up as it is placed), its hover names whose it is, and the use key opens its
// container in the inventory window.
using System;
using UnityEngine;

public partial class TombStone : Interactable, Hoverable
{
    /// <summary>The grave's owner and the time of death, on its ZDO.</summary>
    public void Setup(string ownerName, long ownerUID)
    {
        ZDO zdo = GetComponent<ZNetView>().GetZDO();
        zdo.Set(ZDOVars.s_ownerName, ownerName);
        zdo.Set(ZDOVars.s_owner, ownerUID);
        zdo.Set(ZDOVars.s_timeOfDeath, ZNet.instance.GetTime().Ticks);
    }

    public long GetOwner() => GetComponent<ZNetView>() is ZNetView view && view.IsValid() ? view.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0L;

    public string GetOwnerName() => GetComponent<ZNetView>() is ZNetView view && view.IsValid() ? view.GetZDO().GetString(ZDOVars.s_ownerName, "") : "";

    public string GetHoverText() => Localization.instance.Localize(GetOwnerName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");

    /// <summary>Opens the grave's container in the inventory window.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        Container container = GetComponent<Container>();
        if (hold || container == null || InventoryGui.instance == null) return false;
        InventoryGui.instance.Show(container);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public static partial class ZDOVars
{
    public static readonly int s_timeOfDeath = "timeOfDeath".GetStableHashCode();
}
