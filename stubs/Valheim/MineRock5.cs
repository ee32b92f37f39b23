// Stand-in for the game's MineRock5: MineRock5, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class MineRock5 : MonoBehaviour { }

public partial class MineRock5
{
    public DropTable m_dropItems;
}
