/*
 * Hooks the game's AI, attack and damage methods so companions follow CompanionFight and
 * CompanionBehaviour. Around MonsterAI.UpdateAI, the walk flag is cleared before and the behaviour
 * is adjusted after. The Follow and IdleMovement prefixes can take the place of the game's own
 * methods. Started attacks are recorded, hits by companions are scaled by their strength, and hits
 * by or on the local player send companions after the other side.
 */
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    // What a companion does for itself, decided by the game's own thinking (MonsterAI picks a target and
    // an attack) and then adjusted around it.
    [HarmonyPatch]
    internal static class CompanionFightPatches
    {
        /// <summary>
        /// Clears the walk flag before every update, so walking lasts only while something sets it
        /// again after this point.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static void StopWalkingEachFrame(MonsterAI __instance)
        {
            Character self = __instance != null && CompanionFight.CharacterOf != null ? CompanionFight.CharacterOf(__instance) : null;
            if (CompanionFight.IsCompanion(self))
                self.SetWalk(false);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static void SteerAfterAI(MonsterAI __instance, bool __result)
        {
            // Adjusts only when UpdateAI returned true.
            if (!__result)
                return;
            CompanionBehaviour behaviour = CompanionBehaviour.For(__instance);
            if (behaviour != null)
                behaviour.AfterAI();
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(BaseAI), "Follow")]
        private static bool EasyPace(BaseAI __instance, GameObject go, float dt)
        {
            // Returning false skips the game's Follow; CompanionFight.Follow does that for
            // companions following a player.
            return CompanionFight.Follow(__instance, go, dt);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(BaseAI), "IdleMovement")]
        private static bool HoldPost(BaseAI __instance, float dt)
        {
            CompanionBehaviour behaviour = CompanionBehaviour.For(__instance);
            // The game's idle movement is skipped whenever the behaviour's Idle returns true.
            return behaviour == null || !behaviour.Idle(dt);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static void NoteSwing(Humanoid __instance, bool __result)
        {
            if (__result && CompanionFight.IsCompanion(__instance))
                CompanionFight.Swung(__instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static void WatchHits(Character __instance, HitData hit)
        {
            if (__instance == null || hit == null)
                return;

            Character attacker = hit.GetAttacker();
            if (attacker == null || attacker == __instance)
                return;

            // A hit by a companion lands at its strength and is logged; it never calls the others in.
            if (CompanionFight.IsCompanion(attacker))
            {
                hit.ApplyModifier(CompanionCombat.StrengthOf(attacker));
                CompanionFight.Log(CompanionFight.Named(attacker) + " hit " + CompanionFight.Named(__instance) + " for " + hit.GetTotalDamage().ToString("0") + ".");
                return;
            }

            // Only the local player's own hits on non-players call companions in, with the reason
            // that makes them turn on the target.
            if (attacker == Player.m_localPlayer && !__instance.IsPlayer())
                CompanionFight.Notify(Player.m_localPlayer, __instance, CompanionFight.StruckWhy);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static void OwnerHurt(Character __instance, HitData hit)
        {
            // Runs after damage to the local player only; any non-player attacker other than the
            // player itself is reported through Notify.
            if (hit == null || __instance == null || __instance != Player.m_localPlayer)
                return;

            Character attacker = hit.GetAttacker();
            if (attacker != null && attacker != __instance && !attacker.IsPlayer())
                CompanionFight.Notify(Player.m_localPlayer, attacker, "it hurt you");
        }
    }
}
