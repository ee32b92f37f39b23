/*
 * Two Harmony patches on animals: a postfix that splices a taming or breeding line into a
 * Tameable's hover text, and a prefix that scales the range MonsterAI searches for food. Both read
 * plugin settings and leave the game's values alone when those settings are missing or off.
 */
using HarmonyLib;
using MidgardPlus.Content;
using UnityEngine;

namespace MidgardPlus.Patches;

/// <summary>Adds taming and breeding status to animals' hover text and widens their food search.</summary>
[HarmonyPatch]
internal static class AnimalPatches
{
    [HarmonyPostfix, HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
    static void AnimalStatus(Tameable __instance, ref string __result)
    {
        var taming = Plugin.ShowTamingProgress is { Value: true };
        var breeding = Plugin.ShowBreedingStatus is { Value: true };
        if ((!taming && !breeding) || __instance == null || string.IsNullOrEmpty(__result))
            return;
        var character = __instance.GetComponent<Character>();
        var zdo = AnimalLabels.Zdo(__instance);
        if (character == null || zdo == null)
            return;
        // Tamed animals get the breeding line and untamed ones the taming line, each only when its
        // own setting is on.
        var status = character.IsTamed()
            ? breeding ? AnimalLabels.BreedingReason(character, __instance, zdo) : ""
            : taming ? AnimalLabels.TamingStatus(character, __instance, zdo) : "";
        if (string.IsNullOrEmpty(status))
            return;
        var first = __result.IndexOf('\n');
        // The status goes right after the first line, so "Boar\n[E] Pet" becomes
        // "Boar\nstatus\n[E] Pet"; text without a newline gets it appended.
        __result = first < 0 ? __result + "\n" + status : __result.Substring(0, first) + "\n" + status + __result.Substring(first);
    }

    /// <summary>Widens the range a creature looks for food in by the configured factor, at most six times.</summary>
    [HarmonyPrefix, HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.FindClosestConsumableItem))]
    static void WidenFoodSearch(ref float maxRange)
    {
        var attraction = Plugin.AnimalFoodAttractionRange?.Value ?? 1f;
        // Only factors above 1 act, capped at 6, so a setting of 10 widens the range sixfold.
        if (attraction > 1f && !Mathf.Approximately(attraction, 1f))
            maxRange *= Mathf.Min(attraction, 6f);
    }
}
