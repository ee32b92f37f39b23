// Stand-in for the game's PrivateArea: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class PrivateArea
{
    public EffectList m_activateEffect;
    public EffectList m_deactivateEffect;
    public Character.Faction m_ownerFaction;
}
