// Stand-in for the game's Demister: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Demister
{
    public void OnEnable() { if (!m_instances.Contains(this)) m_instances.Add(this); }
}
