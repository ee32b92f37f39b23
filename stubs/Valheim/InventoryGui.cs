// Stand-in for the game's InventoryGui: InventoryGui, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class InventoryGui : MonoBehaviour { }

public partial class InventoryGui
{
    public static InventoryGui instance;
    public static bool IsVisible() {  return default; }
    public TMPro.TMP_Text m_containerName;
    public object m_multiCraftAmount;
}
