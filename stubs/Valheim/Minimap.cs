// Stand-in for the game's Minimap: the large map's root, which holds its key hints.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public GameObject m_largeRoot;
    private void Awake() { instance = this; BuildLargeMap(); }
    private void OnDestroy() { if (instance == this) instance = null; }
}
