// Stand-in for the game's Sign: Sign, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Sign : MonoBehaviour { }

public partial class Sign
{
    public string GetText() {  return default; }
}
