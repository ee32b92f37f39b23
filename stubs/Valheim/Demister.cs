// Stand-in for the game's Demister: Demister, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Demister : MonoBehaviour { }

public partial class Demister
{
    public static List<Demister> GetDemisters() { return new List<Demister>(); }
    public ParticleSystemForceField m_forceField;
}
