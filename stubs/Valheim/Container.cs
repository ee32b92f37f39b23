// Stand-in for the game's Container: Container, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Container : MonoBehaviour { }

public partial class Container
{
    public static object Awake;
    public static object GetHoverName;
    public static object GetHoverText;
    public Inventory GetInventory() {  return default; }
    public bool IsInUse() {  return default; }
    public bool IsOwner() {  return default; }
    public bool m_checkGuardStone;
    public GameObject m_destroyedLootPrefab;
    public int m_height;
    public string m_name;
    public object m_privacy;
    public ZNetView m_rootObjectOverride;
    public object m_wagon;
    public int m_width;
    public static object PrivacySetting;
}
