// Stand-in for the game's InventoryGui: InventoryGui, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class InventoryGui : MonoBehaviour { }

public partial class InventoryGui
{
    public static object Awake;
    public static object Hide;
    public static InventoryGui instance;
    public static bool IsVisible() {  return default; }
    public object m_containerName;
    public object m_multiCraftAmount;
    public static object OnRepairPressed;
    public static object Show;
    public static object UpdateContainer;
    public static object UpdateRepair;
}
