// Stand-in for the game's Demister: Demister, with the members the mods call; the enabled ones are listed.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Demister : MonoBehaviour { }

public partial class Demister
{
    private static readonly List<Demister> m_instances = new List<Demister>();
    /// <summary>The demisters enabled in the world.</summary>
    public static List<Demister> GetDemisters() => m_instances;
    private void OnDisable() => m_instances.Remove(this);
    public ParticleSystemForceField m_forceField;
}
