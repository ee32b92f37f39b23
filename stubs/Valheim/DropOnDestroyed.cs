// Stand-in for the game's DropOnDestroyed: DropOnDestroyed, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class DropOnDestroyed : MonoBehaviour { }

public partial class DropOnDestroyed
{
    public DropTable m_dropWhenDestroyed;
}
