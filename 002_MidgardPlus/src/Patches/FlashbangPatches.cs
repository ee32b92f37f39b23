/*
 * Turns a flashbang projectile's hit into a pure flash. The prefix strips every effect from the
 * projectile and records whether it had not yet hit. The postfix fires the flash at the hit point
 * only if this OnHit call is the one that marked it as having struck.
 */
namespace MidgardPlus.Patches
{
    using HarmonyLib;
    using UnityEngine;

    [HarmonyPatch]
    internal static class FlashbangPatches
    {
        private static readonly AccessTools.FieldRef<Projectile, bool> DidHit =
            SafeAccess.FieldRef<Projectile, bool>("m_didHit");

        private static readonly AccessTools.FieldRef<Projectile, int> StatusEffectHash =
            SafeAccess.FieldRef<Projectile, int>("m_statusEffectHash");

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        [HarmonyPrefix]
        private static void BeforeHit(Projectile __instance, out bool __state)
        {
            __state = false;
            if (DidHit is null || StatusEffectHash is null || !Content.Flashbang.IsFlashbang(__instance))
            {
                return;
            }

            // True only if the projectile had not hit before this call.
            __state = !DidHit(__instance);

            // Strip damage, area, force, spawns and status effect so only the flash lands.
            __instance.m_damage = default;
            __instance.m_aoe = 0f;
            __instance.m_attackForce = 0f;
            __instance.m_spawnOnHit = null;
            __instance.m_spawnItem = null;
            // Clearing the hash removes the status effect applied on hit.
            StatusEffectHash(__instance) = 0;
        }

        // The flash goes off only on the hit that first marks the projectile as having struck.
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        [HarmonyPostfix]
        private static void AfterHit(Projectile __instance, Vector3 hitPoint, bool __state)
        {
            // Repeat OnHit calls after the first strike start with __state false and stay silent.
            if (__state && DidHit is not null && DidHit(__instance))
            {
                Content.Flashbang.Landed(hitPoint);
            }
        }
    }
}
