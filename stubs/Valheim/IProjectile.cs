// Stand-in for the game's IProjectile: IProjectile, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial interface IProjectile { }

public partial interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}
