/*
 * Gives a legendary weapon a fast, thin projectile fired along the player's aim, which wounds
 * every foe it strikes. Forge makes one clone of a source projectile prefab for the legend. It
 * strips that clone's gravity, drag, area damage and hit effects, then reshapes it into a thin
 * line. Loose, held back by a cooldown, fires that clone with a lifetime that ends at its range.
 * The clone's hit callback applies Dainsleif.Wound and the impact visuals and sounds.
 */
using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content;

// A thin thrown line off each swing: every foe it strikes takes the set
// number of wounds.
internal sealed class UnclosingCut
{
    internal float Share = 0.12f;
    internal float Speed = 46f;
    internal float Range = 18f;
    internal float Cooldown = 0.35f;
    internal int Wounds = 1;
    internal float Push = 6f;
    internal float Width = 0.05f;
    internal float Length = 1.4f;
    internal string Source = "bow_projectile";
    internal string Cast = "sfx_knife_swing";
    internal string Hit = "vfx_BloodHit";
    internal string Sound = "sfx_weapons_blood_impact";
    internal GameObject Made;
    private float _next;

    internal string Forge(Legend legend)
    {
        _next = 0f;
        // Each Forge replaces Made with a new clone named after the legend's prefab and tinted
        // with its halo colour.
        Made = LegendKit.Clone(legend.Prefab + "_Cut", Source, legend.HaloColour, 0f, 0f);
        if (Made == null)
        {
            return "";
        }
        // The clone is expected to carry a Projectile, copied from the source prefab.
        Projectile one = Made.GetComponent<Projectile>();
        one.m_gravity = 0f;
        one.m_drag = 0f;
        one.m_aoe = 0f;
        one.m_rayRadius = 0.3f;
        one.m_onlyStopOnTerrain = false;
        one.m_stayAfterHitStatic = false;
        one.m_stayAfterHitDynamic = false;
        one.m_canHitWater = false;
        one.m_hitEffects = new EffectList();
        one.m_hitWaterEffects = new EffectList();
        DainsleifLooks.CutLine(Made, legend.HaloColour, Width, Length);
        return ", a thin red line off every swing that opens a wound " + Mathf.RoundToInt(Range).ToString(CultureInfo.InvariantCulture) + " m out";
    }

    internal void Loose(Player player, ItemDrop.ItemData item, Legend legend)
    {
        if (Made == null || player == null || item == null || player.IsDead() || Time.time < _next)
        {
            return;
        }
        // The cooldown is never shorter than 0.05 s.
        _next = Time.time + Mathf.Max(0.05f, Cooldown);
        Vector3 muzzle = player.GetCenterPoint() + (Vector3.up * 0.25f);
        Vector3 aim = player.GetAimDir(muzzle);
        // A near-zero aim direction falls back to the player's facing.
        if (aim.sqrMagnitude < 0.01f)
        {
            aim = player.transform.forward;
        }
        aim.Normalize();
        float reach = Range * LegendGrowth.Reach(item);
        float dmg = LegendKit.Roll(player, item, Share);
        // Lifetime is the time to cover the reach plus a small margin. For example, 18 m at 46 m/s
        // lasts about 0.39 + 0.05 = 0.44 s.
        Projectile shot = LegendKit.Shoot(Made, player, item, muzzle + (aim * 0.7f), aim, Speed, Dainsleif.Bite(dmg), Push, (reach / Speed) + 0.05f);
        if (shot == null)
        {
            return;
        }
        Color tone = legend.HaloColour;
        // Values captured now, so the hit callback uses the wound count and colour that were set
        // when the shot was fired.
        int many = Wounds;
        shot.m_onHit = delegate(Collider met, Vector3 point, bool water)
        {
            Character hitOne = LegendKit.Struck(met);
            // Only living characters that LegendPowers.Foe accepts are wounded.
            if (hitOne == null || hitOne.IsDead() || !LegendPowers.Foe(player, hitOne))
            {
                return;
            }
            Dainsleif.Wound(player, hitOne, many);
            // The slit mark is scaled to the target's radius, held between 0.6 and 2.5.
            DainsleifLooks.Slit(point, aim, tone, Mathf.Clamp(hitOne.GetRadius(), 0.6f, 2.5f));
            Dainsleif.Show(Hit, point);
            Dainsleif.Show(Sound, point);
        };
        Dainsleif.Show(Cast, muzzle);
    }

    internal string Describe(ItemDrop.ItemData item)
    {
        // The range shown is grown the same way Loose grows it.
        return Loc.T("legend_power_dainsleif_cut", Mathf.RoundToInt(Range * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture), Wounds.ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture));
    }
}
