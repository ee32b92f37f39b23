// Stand-in for the game's ZNetView: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetView
{
    public static long Everybody = ZRoutedRpc.Everybody;
}
