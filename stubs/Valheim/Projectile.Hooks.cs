// Stand-in for the game's Projectile: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Projectile
{
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) { }
    public bool IsValidTarget(IDestructible destr) => default;
    public void OnHit(Vector3 hitPoint) { }
}
