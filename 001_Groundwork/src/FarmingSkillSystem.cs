using System;
using HarmonyLib;
using UnityEngine;

namespace Groundwork;

/// <summary>
/// The farming side of forage and crops: which pickables are foraging targets, how long a picked
/// forage still needs to respawn and a plant to grow, the fertilizer's growth credit, the seed roll
/// around a harvest, and the suppression of range pickup.
/// </summary>
internal static class FarmingSkillSystem
{
    internal readonly struct PickableRespawnTiming
    {
        internal readonly bool HasPickedTime;
        internal readonly float RemainingSeconds;
        internal PickableRespawnTiming(bool hasPickedTime, float remainingSeconds)
        {
            HasPickedTime = hasPickedTime;
            RemainingSeconds = remainingSeconds;
        }
    }

    /// <summary>Ends one range-pickup suppression when disposed; disposing twice ends it once.</summary>
    internal sealed class RangePickupSuppression : IDisposable
    {
        private bool disposed;
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            --suppressions;
        }
    }

    private static int suppressions;

    internal static bool RangePickupSuppressed => suppressions > 0;

    internal static RangePickupSuppression SuppressRangePickup()
    {
        ++suppressions;
        return new RangePickupSuppression();
    }

    /// <summary>
    /// A respawning pickable that is not a farm crop, unless the growth YAML says otherwise for its
    /// prefab.
    /// </summary>
    internal static bool IsForagingTarget(Pickable pickable)
    {
        if (!pickable) return false;
        if (GrowthOverrideSystem.TryGetPickableFarming(Utils.GetPrefabName(pickable.gameObject), out PickableFarmingOverride farming) &&
            farming.ForagingTarget.HasValue)
            return farming.ForagingTarget.Value;
        return pickable.m_respawnTimeMinutes > 0f && !ScytheHarvestSystem.IsCultivatedPickable(pickable);
    }

    /// <summary>
    /// Seconds a picked pickable respawns after: its respawn minutes, shortened by a stored Path of
    /// Valheiman rate as PoV's own backdating of the picked time would have.
    /// </summary>
    private static double RespawnSeconds(Pickable pickable, ZDO zdo) =>
        pickable.m_respawnTimeMinutes * 60.0 / (zdo != null ? PathOfValheimanCompatSystem.RespawnRate(zdo) : 1f);

    /// <summary>
    /// False for pickables that never respawn. For a prefab or an unnetworked pickable the timing has
    /// no picked time and the whole respawn remains.
    /// </summary>
    internal static bool TryGetPickableRespawnTiming(Pickable pickable, out PickableRespawnTiming timing)
    {
        timing = default;
        if (!pickable || !(pickable.m_respawnTimeMinutes > 0f)) return false;
        ZNetView view = GameAccess.PickableView(pickable);
        ZDO zdo = view && view.IsValid() ? view.GetZDO() : null;
        double respawn = RespawnSeconds(pickable, zdo);
        long picked = zdo?.GetLong(ZDOVars.s_pickedTime, 0L) ?? 0L;
        if (picked <= 0L || ZNet.instance == null)
        {
            timing = new PickableRespawnTiming(false, (float)respawn);
            return true;
        }
        double elapsed = (ZNet.instance.GetTime() - new DateTime(picked)).TotalSeconds;
        timing = new PickableRespawnTiming(true, (float)Math.Max(0.0, respawn - elapsed));
        return true;
    }

    internal static bool TryGetPlantRemainingGrowthSeconds(Plant plant, out float remaining)
    {
        remaining = 0f;
        ZNetView view = plant ? GameAccess.PlantView(plant) : null;
        if (!view || !view.IsValid()) return false;
        remaining = (float)Math.Max(0.0, GameAccess.GrowTime(plant) - GameAccess.TimeSincePlanted(plant));
        return true;
    }

    /// <summary>
    /// Prepared before the fertilizer is paid and run only after: it moves the forage's picked time
    /// or the plant's planting time back by the credited seconds, so the regrowth or growth is that
    /// much further along.
    /// </summary>
    internal static Action PrepareFertilizerCredit(Component target, ZDO zdo, double credited, bool complete)
    {
        int key = target is Plant ? ZDOVars.s_plantTime : ZDOVars.s_pickedTime;
        long before = zdo.GetLong(key, 0L);
        long ticks = (long)(credited * TimeSpan.TicksPerSecond);
        return () =>
        {
            // Stale if another change moved the time since the credit was prepared.
            if (zdo.GetLong(key, 0L) != before) return;
            long moved = before - ticks;
            // A complete credit is due now: at least the whole grow or respawn time (and a tick) back,
            // whatever the rounding of the remaining seconds it was measured from.
            if (complete && ZNet.instance != null)
            {
                double span = target is Plant plant ? GameAccess.GrowTime(plant)
                    : target is Pickable pickable ? RespawnSeconds(pickable, zdo) : 0.0;
                moved = Math.Min(moved, ZNet.instance.GetTime().Ticks - (long)(span * TimeSpan.TicksPerSecond) - 1L);
            }
            zdo.Set(key, Math.Max(1L, moved));
        };
    }

    /// <summary>No grow time is configured in the growth YAML, so the game's grow time stays.</summary>
    internal static void ApplyConfiguredPlantGrowTime(Plant plant, ref float growTime)
    {
    }

    /// <summary>
    /// Around a harvest: the seed is requested while the pickable is still unpicked, and rolled
    /// once the pick went through, with the picker's farming level.
    /// </summary>
    [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact), new[] { typeof(Humanoid), typeof(bool), typeof(bool) })]
    private static class HarvestSeed
    {
        private static void Prefix(Pickable __instance, out int __state)
        {
            __state = 0;
            ZNetView view = GameAccess.PickableView(__instance);
            if (view && view.IsValid() && !__instance.GetPicked())
                __state = CultivationSeedSystem.RequestedSeed(view);
        }

        private static void Postfix(Pickable __instance, Humanoid character, bool __result, int __state)
        {
            if (!__result || __state == 0) return;
            float level = character is Player player ? player.GetSkills().GetSkillLevel(Skills.SkillType.Farming) : 0f;
            CultivationSeedSystem.OnHarvest(__instance, __state, PathOfValheimanCompatSystem.IsPresent, level);
        }
    }

    /// <summary>Chance of a bonus yield: in proportion to the farming level, reaching the maximum at level 100.</summary>
    internal static float BonusYieldChance(float maxChanceAtLevel100, float level) =>
        Mathf.Clamp01(maxChanceAtLevel100 * Mathf.Clamp01(level / 100f));

    /// <summary>
    /// Harvesting a pickable whose growth YAML entry has BonusYield on gives BonusAmount more of its
    /// item, with a chance that rises with the picker's farming level to MaxChanceAtLevel100.
    /// </summary>
    [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact), new[] { typeof(Humanoid), typeof(bool), typeof(bool) })]
    private static class BonusYield
    {
        private static void Prefix(Pickable __instance, out bool __state) => __state = !__instance.GetPicked();

        private static void Postfix(Pickable __instance, Humanoid character, bool __result, bool __state)
        {
            if (!__result || !__state || !(character is Player player) || !__instance.m_itemPrefab ||
                !GrowthOverrideSystem.TryGetPickableFarming(Utils.GetPrefabName(__instance.gameObject), out PickableFarmingOverride farming) ||
                farming.BonusYield != true || !(farming.BonusAmount > 0)) return;
            float chance = BonusYieldChance(farming.MaxChanceAtLevel100 ?? 0f, player.GetSkills().GetSkillLevel(Skills.SkillType.Farming));
            if (!(chance > 0f) || (chance < 1f && UnityEngine.Random.value >= chance)) return;
            GameAccess.Drop(__instance, __instance.m_itemPrefab, __instance.m_amount, farming.BonusAmount.Value);
        }
    }

    /// <summary>
    /// A pickable regrows by the Path of Valheiman rate stored at its pick, as PoV's own backdating of
    /// the picked time would have made it; once it has regrown the rate is cleared.
    /// </summary>
    [HarmonyPatch(typeof(Pickable), "UpdateRespawn")]
    private static class WildRegrowth
    {
        private static void Prefix(Pickable __instance, out (float Minutes, bool Picked) __state)
        {
            __state = (__instance.m_respawnTimeMinutes, __instance.GetPicked());
            ZNetView view = GameAccess.PickableView(__instance);
            if (view && view.IsValid()) __instance.m_respawnTimeMinutes /= PathOfValheimanCompatSystem.RespawnRate(view.GetZDO());
        }

        private static void Finalizer(Pickable __instance, (float Minutes, bool Picked) __state)
        {
            __instance.m_respawnTimeMinutes = __state.Minutes;
            if (__state.Picked && !__instance.GetPicked()) PathOfValheimanCompatSystem.ResetRespawnRate(__instance);
        }
    }
}
