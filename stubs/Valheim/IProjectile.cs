// Stand-in for the game's IProjectile: IProjectile, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial interface IProjectile { }

public partial interface IProjectile
{
    void Setup(Player player, Vector3 p1, float p2, HitData p3, ItemDrop.ItemData item, object p5);
}
