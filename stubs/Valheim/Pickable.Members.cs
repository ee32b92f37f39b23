// Stand-in for the game's Pickable: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Pickable
{
    public bool CanBePicked() {  return default; }
    public string GetHoverName() {  return default; }
    public string m_overrideName;
}
