// Stand-in for the game's World: World, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class World { }

public partial class World
{
    public string m_name;
}
