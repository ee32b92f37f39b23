// Stand-in for the game's ItemDrop: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ItemDrop
{
    public partial class ItemData
    {
        public HitData.DamageTypes GetDamage(int quality, float worldLevel) => GetDamage();
        public float GetDeflectionForce(int p0) => default;
        public float GetArmor(int p0, float p1) => default;
    }
}

public partial class ItemDrop
{
    public string GetHoverText() => default;
}
