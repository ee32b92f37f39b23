// Stand-in for the game's Fish: Fish, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Fish : MonoBehaviour { }

public partial class Fish
{
    public bool IsOutOfWater() => transform.position.y > Floating.GetLiquidLevel(transform.position);
}
