// Stand-in for the game's ZDO: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZDO
{
    public bool IsNone() => m_uid.IsNone();
}
