// Stand-in for the game's WearNTear: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class WearNTear
{
    public static List<WearNTear> GetAllInstances() { return new List<WearNTear>(); }
    public float GetHealthPercentage() {  return default; }
    public bool IsWet() {  return default; }
    public GameObject m_broken;
    public WearNTear.MaterialType m_materialType;
    public GameObject m_new;
    public Action m_onDestroyed;
    public Renderer m_snow;
    public Renderer m_snowBroken;
    public Renderer m_snowWorn;
    public bool m_supports;
    public GameObject m_worn;
    public bool Repair() {  return default; }
}
