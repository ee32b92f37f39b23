// Stand-in for the game's ZNetScene: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetScene
{
}
