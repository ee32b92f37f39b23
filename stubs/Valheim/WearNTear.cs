// Stand-in for the game's WearNTear: the health of a building piece.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
}
