// Stand-in for the game's ItemDrop: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ItemDrop
{
    public partial class ItemData
    {
        public HitData.DamageTypes GetDamage(int quality, float worldLevel) => DamageAt(quality);
        public float GetDeflectionForce(int p0) => m_shared.m_deflectionForce + Math.Max(0, p0 - 1) * m_shared.m_deflectionForcePerLevel;
        public float GetArmor(int p0, float p1) => default;
    }
}

public partial class ItemDrop
{
    /// <summary>The item's name, with the stack count above one.</summary>
    public string GetHoverText() => Localization.instance.Localize(m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
}
