// Stand-in for the game's Procreation: Procreation, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Procreation : MonoBehaviour { }

public partial class Procreation
{
    public int m_maxCreatures;
    public object m_noPartnerOffspring;
    public GameObject m_offspring;
    public float m_partnerCheckRange;
    public float m_pregnancyDuration;
    public object m_requiredLovePoints;
    public GameObject m_seperatePartner;
    public float m_totalCheckRange;
}
