/*
 * Runs two legendary weapon powers and the game hooks that drive them. MoonTurn cuts a circle of
 * fire damage around the local player whenever LegendForms raises its Turned event, which
 * CrescentPowers subscribes to once through Listen. FullMoon counts melee blows the local player
 * lands on living non-player characters, through a prefix and postfix pair on Character.Damage.
 * Once enough blows come close together, it spawns a ring of copies of the legend's slash
 * projectile. FullMoonClass reads FullMoon's tuning from parameters and passes forge text and
 * descriptions through to it. Each power keeps its own timers, which its Forge resets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace MidgardPlus.Content;

internal sealed class FullMoonClass : CrescentClass
{
    internal const string Key = "full_moon";

    internal override string Name { get { return Key; } }

    /// <summary>
    /// Builds a fresh FullMoon and overwrites each default with the value read from p, held to a
    /// range. For example, chain is kept within 2 to 20 and share within 0 to 3.
    /// </summary>
    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        FullMoon moon = new FullMoon();
        moon.Chain = Count(p, "chain", moon.Chain, 2, 20);
        moon.Gap = Clamp(p, "gap", moon.Gap, 0.5f, 10f);
        moon.Crescents = Count(p, "crescents", moon.Crescents, 2, 16);
        moon.Share = Clamp(p, "share", moon.Share, 0f, 3f);
        return moon;
    }

    /// <summary>
    /// Any state that is not a FullMoon gives an empty string here and in Describe.
    /// </summary>
    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
    {
        FullMoon moon = state as FullMoon;
        return moon == null ? "" : moon.Forge();
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
        FullMoon moon = state as FullMoon;
        return moon == null ? "" : moon.Describe(item, legend);
    }
}

// Spin: a circle of force around the bearer on the turn of the form.
internal sealed class MoonTurn
{
    internal float Radius = 5f;
    /// <summary>
    /// Used instead of Radius when LegendForms reports a greater turn.
    /// </summary>
    internal float GreatRadius = 6.5f;
    /// <summary>
    /// Fraction passed to OdinsTwinBlades.Roll to size the fire damage of the circle.
    /// </summary>
    internal float Share = 0.55f;
    internal float Push = 80f;
    internal float Stagger = 1.5f;
    internal float Stamina = 18f;
    internal float Cooldown = 1.5f;
    internal string Look = "fx_Fader_Spin";
    internal string Sound = "sfx_fader_spin";
    internal string Hit = "fx_goblinking_beam_hit";
    /// <summary>
    /// Time.time before which a new turn does nothing. Forge sets it to 0, so the first turn is
    /// ready at once.
    /// </summary>
    private float _readyAt;

    internal string Forge()
    {
        _readyAt = 0f;
        return ", and every turn of its shape cuts a circle " + Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture) + " m around";
    }

    /// <summary>
    /// The cooldown starts only after stamina is actually paid, so a turn refused for lack of
    /// stamina leaves the power ready for the next one.
    /// </summary>
    internal void Turned(Player player, ItemDrop.ItemData item, bool greater)
    {
        if (player == null || item == null || player.IsDead() || Time.time < _readyAt)
        {
            return;
        }
        if (Stamina > 0f)
        {
            if (!player.HaveStamina(Stamina))
            {
                return;
            }
            player.UseStamina(Stamina);
        }
        _readyAt = Time.time + Cooldown;
        Vector3 at = player.transform.position;
        JarlPowers.Show(Look, at, player.transform.forward);
        OdinsTwinBlades.Show(Sound, player.GetCenterPoint());
        // Worked example: if LegendGrowth.Reach gives 1.2, a normal turn reaches 5 × 1.2 = 6 m and
        // a greater one reaches 6.5 × 1.2 = 7.8 m.
        float reach = (greater ? GreatRadius : Radius) * LegendGrowth.Reach(item);
        List<Character> hit = new List<Character>(16);
        OdinsTwinBlades.Around(player, player.GetCenterPoint(), reach, hit);
        // The circle deals fire damage only; every other damage type stays at zero.
        HitData.DamageTypes damage = default(HitData.DamageTypes);
        damage.m_fire = OdinsTwinBlades.Roll(player, item, Share);
        foreach (Character one in hit)
        {
            // A zero vector is passed as the direction, and each collected character gets the same
            // damage, push and stagger.
            JarlPowers.Strike(player, item, one, damage, Push, Stagger, Vector3.zero);
            OdinsTwinBlades.Show(Hit, one.GetCenterPoint());
        }
        Plugin.Detail("Supporter legendaries: the moon turned and cut " + hit.Count.ToString() + ".");
    }

    internal string Describe(ItemDrop.ItemData item, Legend legend)
    {
        float grown = LegendGrowth.Reach(item);
        // Fills four placeholders in order: damage, normal radius, greater radius and stamina
        // cost, each rounded to a whole number. The radii are grown the same way Turned grows
        // them.
        return Loc.T(LegendCharge.Key(legend, "_power_moon_turn", "legend_nightgods_edge_power_moon_turn"), Mathf.RoundToInt(OdinsTwinBlades.Might(item) * Share).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Radius * grown).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(GreatRadius * grown).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Stamina).ToString(CultureInfo.InvariantCulture));
    }
}

// Full moon: a chain struck close in quick succession looses a ring of
// crescent waves.
internal sealed class FullMoon
{
    /// <summary>
    /// Blows needed to loose the ring. Gap is the most seconds allowed between two blows of one
    /// chain.
    /// </summary>
    internal int Chain = 5;
    internal float Gap = 2.5f;
    internal int Crescents = 8;
    internal float Share = 0.2f;
    /// <summary>
    /// Crescents spawn 1.1 m above the player's feet and 1.4 m out along their direction.
    /// </summary>
    private const float Lift = 1.1f;
    private const float Ahead = 1.4f;
    private const int Loud = 2;
    private int _chained;
    private float _lastAt;

    internal string Forge()
    {
        _chained = 0;
        _lastAt = 0f;
        return ", and every " + Chain.ToString(CultureInfo.InvariantCulture) + "th blow in a chain looses a full moon of " + Crescents.ToString(CultureInfo.InvariantCulture) + " crescents";
    }

    internal void Land(Player player, ItemDrop.ItemData item, Legend legend)
    {
        if (player == null || item == null || legend == null)
        {
            return;
        }
        float now = Time.time;
        // Worked example with Gap 2.5: blows at 0 s, 2 s and 4.6 s. The third comes 2.6 s after
        // the second, so the count restarts and that blow counts as 1.
        if (_chained > 0 && now - _lastAt > Gap)
        {
            _chained = 0;
        }
        _chained += 1;
        _lastAt = now;
        // At least two blows are always needed, even if Chain was set lower.
        if (_chained < Mathf.Max(2, Chain))
        {
            return;
        }
        // The count is cleared before the slash is looked up, so a legend without a usable slash
        // still starts a new chain.
        _chained = 0;
        LegendSlash slash = LegendForms.Cutting(legend);
        if (slash == null || slash.Made == null)
        {
            return;
        }
        // The player's facing, passed through JarlPowers.Flat with Vector3.forward as the second
        // argument, is the direction of the first crescent.
        Vector3 ahead = JarlPowers.Flat(player.transform.forward, Vector3.forward);
        int many = Mathf.Max(2, Crescents);
        // When LegendFx.Loud is set, every crescent is strong. Otherwise only every loud-th one
        // keeps its hit effects and light. For example, with 8 crescents and Many(2, 1) giving 2,
        // loud is 4, so crescents 0 and 4 are strong.
        int loud = LegendFx.Loud ? 1 : Mathf.Max(1, many / LegendFx.Many(2, 1));
        for (int i = 0; i < many; i += 1)
        {
            // Angles are evenly spaced: 8 crescents sit 45° apart, starting at the facing.
            Vector3 way = Quaternion.AngleAxis(360f * i / many, Vector3.up) * ahead;
            Loose(player, item, slash, way, i % loud == 0);
        }
        player.Message(MessageHud.MessageType.TopLeft, Loc.T(LegendCharge.Key(legend, "_full_moon", "legend_nightgods_edge_full_moon")));
        Plugin.Detail("Supporter legendaries: a full moon of " + many.ToString() + " crescents.");
    }

    private void Loose(Player player, ItemDrop.ItemData item, LegendSlash slash, Vector3 way, bool strong)
    {
        Vector3 at = player.transform.position + Vector3.up * Lift + way * Ahead;
        GameObject made = UnityEngine.Object.Instantiate<GameObject>(slash.Made, at, Quaternion.LookRotation(way, Vector3.up));
        if (made == null)
        {
            return;
        }
        // Weak crescents lose their hit effects and their light but still fly and deal damage.
        if (!strong)
        {
            Projectile quiet = made.GetComponent<Projectile>();
            if (quiet != null)
            {
                quiet.m_hitEffects = new EffectList();
            }
            Light halo = made.GetComponent<Light>();
            if (halo != null)
            {
                halo.enabled = false;
            }
        }
        // The clone can come out inactive if the slash prefab is stored inactive, so it is
        // switched on here.
        if (!made.activeSelf)
        {
            made.SetActive(true);
        }
        float grow = LegendGrowth.Loud(item);
        // Only width and height grow with the item; depth keeps the slash's own value.
        made.transform.localScale = new Vector3(slash.Spread.x * grow, slash.Spread.y * grow, slash.Spread.z);
        IProjectile spec = made.GetComponent<IProjectile>();
        // A clone with no IProjectile cannot be aimed or given damage, so it is destroyed at once.
        if (spec == null)
        {
            UnityEngine.Object.Destroy(made);
            return;
        }
        HitData.DamageTypes dmg = item.GetDamage();
        // Each crescent carries the weapon's damage scaled by Share. For example, 0.2 gives a
        // fifth of each damage type.
        dmg.Modify(Share);
        HitData hit = new HitData();
        hit.m_damage = dmg;
        hit.m_skill = item.m_shared.m_skillType;
        hit.m_hitType = HitData.HitType.PlayerHit;
        hit.SetAttacker(player);
        spec.Setup(player, way * slash.Speed, -1f, hit, item, null);
        global::Projectile shot = made.GetComponent<global::Projectile>();
        if (shot != null)
        {
            // Lifetime comes from the slash. The crescent cannot hit its owner or friendlies, and
            // no item is dropped or spawned when it hits.
            shot.m_ttl = slash.Life;
            shot.m_hitOwner = false;
            shot.m_hitFriendly = false;
            shot.m_noDamageFriendly = true;
            shot.m_respawnItemOnHit = false;
            shot.m_spawnItem = null;
        }
        LegendReach reach = made.GetComponent<LegendReach>();
        if (reach != null)
        {
            reach.Blast = slash.Radius * LegendGrowth.Reach(item);
        }
    }

    internal string Describe(ItemDrop.ItemData item, Legend legend)
    {
        return Loc.T(LegendCharge.Key(legend, "_power_full_moon", "legend_nightgods_edge_power_full_moon"), Chain.ToString(CultureInfo.InvariantCulture), Gap.ToString("0.#", CultureInfo.InvariantCulture), Crescents.ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(OdinsTwinBlades.Might(item) * Share).ToString(CultureInfo.InvariantCulture));
    }
}

[HarmonyPatch]
internal static class CrescentPowers
{
    /// <summary>
    /// Ensures Listen subscribes only once, however often it is called.
    /// </summary>
    private static bool _listening;
    /// <summary>
    /// The attack last counted. A swing that hits several foes meets the same Attack object each
    /// time, so it counts only once.
    /// </summary>
    private static Attack _lastLanded;

    internal static void Listen()
    {
        if (_listening)
        {
            return;
        }
        _listening = true;
        LegendForms.Turned += Turned;
    }

    private static void Turned(Player player, Legend legend, ItemDrop.ItemData item)
    {
        // Only the local player's turns cut, since the power's timers and stamina belong to this
        // client.
        if (player == null || legend == null || item == null || player != Player.m_localPlayer)
        {
            return;
        }
        try
        {
            MoonTurn turn = LegendLibrary.StateOf<MoonTurn>(legend, "moon_turn");
            if (turn != null)
            {
                turn.Turned(player, item, LegendForms.Greater);
            }
        }
        catch (Exception ex)
        {
            Plugin.Detail("Supporter legendaries: " + legend.Prefab + " could not cut on the turn (" + ex.Message + ").");
        }
    }

    /// <summary>
    /// Reflected access to Humanoid.m_currentAttack. If the field is not found it is null, and no
    /// blow is counted.
    /// </summary>
    private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");

    // The full moon counts the melee blows the local player lands upon
    // others, once per attack.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static void Weigh(Character __instance, HitData hit, out bool __state)
    {
        // The target is judged before the damage is applied, so a blow that kills still counts.
        // __state carries the verdict to Landed.
        __state = false;
        if (__instance == null || hit == null || hit.m_ranged || __instance.IsPlayer() || __instance.IsDead())
        {
            return;
        }
        Player player = Player.m_localPlayer;
        __state = player != null && GameAccess.ByLocal(hit, player);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static void Landed(Character __instance, HitData hit, bool __state)
    {
        // Hits made while ReturningThrow.Striking is set are not counted toward the chain.
        if (!__state || __instance == null || hit == null || ReturningThrow.Striking)
        {
            return;
        }
        Player player = Player.m_localPlayer;
        ItemDrop.ItemData weapon = player != null ? player.GetCurrentWeapon() : null;
        Legend legend = weapon == null ? null : SupporterLegendaries.Of(weapon);
        FullMoon moon = LegendLibrary.StateOf<FullMoon>(legend, "full_moon");
        if (moon == null)
        {
            return;
        }
        Attack attack = CurrentAttack != null ? CurrentAttack(player) : null;
        // A missing attack, or the same attack as before, adds nothing to the chain.
        if (attack == null || attack == _lastLanded)
        {
            return;
        }
        _lastLanded = attack;
        try
        {
            moon.Land(player, weapon, legend);
        }
        catch (Exception ex)
        {
            Plugin.Detail("Supporter legendaries: " + legend.Prefab + " could not raise the full moon (" + ex.Message + ").");
        }
    }
}
