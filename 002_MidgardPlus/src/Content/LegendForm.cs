using UnityEngine;

namespace MidgardPlus.Content;

/// <summary>
/// The shape a legendary takes: its model, what it is made from, its bite, its reach and the
/// shot it sends.
/// </summary>
internal sealed class LegendForm
{
    internal readonly string Model;
    internal readonly string From;
    internal readonly float Bite;
    internal readonly float Reach;
    internal readonly LegendSlash Slash;

    internal LegendForm(string model, string from, float bite, float reach, LegendSlash slash)
    {
        Model = model;
        From = from;
        Bite = bite;
        Reach = reach;
        Slash = slash;
    }
}

/// <summary>
/// A shot a legend sends: the projectile it is made from and the numbers it flies with.
/// </summary>
internal sealed class LegendSlash
{
    internal readonly string Source;
    internal readonly HitData.DamageType Element;
    internal readonly float Share;
    internal readonly float Speed;
    internal readonly float Radius;
    internal readonly float Life;
    internal readonly Vector3 Spread;

    /// <summary>What the shot trails over its life.</summary>
    internal readonly string[] Trails;

    /// <summary>What it leaves behind at the end of its life.</summary>
    internal readonly string[] Boom;

    internal readonly bool Fracture;

    internal readonly float Arm;

    internal readonly float Odds;

    /// <summary>
    /// The shot's prefab, once it is built.
    /// </summary>
    internal UnityEngine.GameObject Made;

    /// <summary>
    /// A shot with no trails or no boom given gets an empty array, never null, so these can be
    /// looped over without a check.
    /// </summary>
    internal LegendSlash(string source, HitData.DamageType element, float share, float speed,
        float radius, float life, Vector3 spread, string[] trails = null, string[] boom = null,
        bool fracture = false, float arm = 6f, float odds = 1f)
    {
        Boom = boom ?? new string[0];
        Fracture = fracture;
        Arm = arm;
        Odds = odds;
        Source = source;
        Element = element;
        Share = share;
        Speed = speed;
        Radius = radius;
        Life = life;
        Spread = spread;
        Trails = trails ?? new string[0];
    }
}
