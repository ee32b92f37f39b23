/*
 * Harmony prefix that skips the game's own EquipBestWeapon whenever CompanionCombat.KeepsTheBow
 * returns true for this humanoid and its current targets.
 */
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
  [HarmonyPatch]
  internal static class CompanionBowPatches
  {
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Humanoid), "EquipBestWeapon")]
    private static bool KeepTheBowInClose(Humanoid __instance, Character targetCreature,
        StaticTarget targetStatic)
    {
      return !CompanionCombat.KeepsTheBow(__instance, targetCreature, targetStatic);
    }
  }
}
