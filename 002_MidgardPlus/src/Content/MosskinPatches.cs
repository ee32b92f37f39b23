using HarmonyLib;

namespace MidgardPlus.Content
{
    [HarmonyPatch]
    internal static class MosskinPatches
    {
        /// <summary>
        /// When he falls, his ragdoll is dressed in his own parts, but only by whoever owns it.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Humanoid), "OnRagdollCreated")]
        private static void MosskinKeepsItsBody(Humanoid __instance, Ragdoll ragdoll)
        {
            if (__instance == null || ragdoll == null || !MosskinDeath.IsMosskin(__instance)) return;
            var view = ragdoll.GetComponent<ZNetView>();
            // A ragdoll with no valid network view is still dressed; only a valid view owned by
            // someone else is skipped.
            if (view != null && view.IsValid() && !view.IsOwner()) return;
            MosskinDeath.Dress(__instance, ragdoll);
        }

        /// <summary>
        /// When an attack starts, in one place, for every route he can take into it.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static void SwingWhenHeSwings(Humanoid __instance, bool __result)
        {
            // Only attacks that really started play the smash; a refused StartAttack leaves the
            // animator alone.
            if (!__result || __instance == null) return;
            var life = __instance.GetComponent<MosskinLife>();
            // Swing enforces its own cooldown and death check, so calling it on every started
            // attack is enough.
            if (life != null) life.Swing();
        }
    }
}
