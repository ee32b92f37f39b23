// Stand-in for the game's Beehive: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Beehive
{
    public void Interact(Humanoid picker, bool p1, bool p2) {  }
}
