// Stand-in for the game's UITooltip: a hover tooltip text on a UI element.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class UITooltip : MonoBehaviour
{
    public string m_text = "";
}
