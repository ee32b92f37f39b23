namespace MidgardPlus.Content;

using UnityEngine;

/// <summary>Something a legendary casts: what triggers it, what it spawns, where and how
/// hard it hits.</summary>
internal sealed class LegendCast
{
    /// <summary>
    /// The meanings of these fields come from the code that reads them; nothing here defines them.
    /// </summary>
    internal float Flat;
    internal float Spread;
    internal float Range;
    internal float Radius;
    internal float Push;

    /// <summary>How long until the cast can fire again.</summary>
    internal float Cooldown;

    internal string TextKey;
    internal float ReadyAt;
    internal int Counter;

    public LegendCast()
    {
    }

    /// <summary>
    /// What sets the cast off. LegendCharge fires "hit", "kill" and "full_bar".
    /// </summary>
    internal string Trigger = "swing";

    /// <summary>The prefab the cast spawns.</summary>
    internal string Prefab = "";

    /// <summary>A portion of the weapon's damage, with its element.</summary>
    internal float Damage = 0.3f;
    internal string Element = "weapon";

    internal int Count = 1;
    internal float Speed = 30f;
    internal float Scale = 1f;
    internal string Aim = "aim";

    /// <summary>Fires on every this many triggers.</summary>
    internal int Every = 1;

    internal float Chance = 1f;
    internal float Stagger = 1f;
    internal float Delay = -1f;
    internal float Ahead = 1f;
    internal float Height = 18f;
    internal Color Tint = Color.clear;
}
