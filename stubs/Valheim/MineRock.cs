// Stand-in for the game's MineRock: MineRock, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class MineRock : MonoBehaviour { }

public partial class MineRock
{
    public DropTable m_dropItems;
}
