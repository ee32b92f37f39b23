// Stand-in for the game's Door: Door, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Door : MonoBehaviour { }

public partial class Door
{
    public bool m_canNotBeClosed;
    public bool m_checkGuardStone;
    public object m_keyItem;
}
