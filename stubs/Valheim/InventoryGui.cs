// Stand-in for the game's InventoryGui: InventoryGui, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class InventoryGui : MonoBehaviour { }

public partial class InventoryGui
{
    public static InventoryGui instance;
    public static bool IsVisible() => instance != null && instance.m_visible;
    public TMPro.TMP_Text m_containerName;
    public int m_multiCraftAmount = 10;
}
