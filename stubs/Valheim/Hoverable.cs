// Stand-in for the game's Hoverable: Hoverable, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial interface Hoverable
{
    string GetHoverText();
}
