using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// What a trait changes, and what names one — all behind Affixes.On, so with traits turned off
    /// each hook returns at once.
    /// </summary>
    [HarmonyPatch]
    internal static class AffixPatches
    {
        /// <summary>With better loot on, a creature with a trait drops more of everything.</summary>
        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        [HarmonyPostfix]
        private static void TraitsDropMore(CharacterDrop __instance, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<GameObject, int>> __result)
        {
            if (!Affixes.On || __instance == null || __result == null) { return; }
            float factor = Affixes.LootFactor(Affixes.Of(__instance.GetComponent<Character>()));
            if (factor <= 1f) { return; }
            for (int i = 0; i < __result.Count; i++)
            {
                __result[i] = new System.Collections.Generic.KeyValuePair<GameObject, int>(__result[i].Key, Mathf.Max(__result[i].Value, Mathf.RoundToInt(__result[i].Value * factor)));
            }
        }

        /// <summary>A Hardy creature's owner raises its max health.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.SetupMaxHealth))]
        [HarmonyPostfix]
        private static void HardyOnesAreTougher(Character __instance)
        {
            if (!Affixes.On || __instance == null) { return; }
            float factor = Affixes.HealthFactor(Affixes.Of(__instance));
            // Only Hardy gives a factor above 1.
            if (factor <= 1f) { return; }
            ZNetView nview = __instance.GetComponent<ZNetView>();
            // Only the owner sets max health; other machines get the value through the ZDO.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) { return; }
            __instance.SetMaxHealth(__instance.GetMaxHealth() * factor);
        }

        /// <summary>
        /// Shielded and Reflective, against an incoming hit: a Shielded one takes less, a Reflective
        /// one hands part of the blow back to the player who dealt it, up to a ceiling.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        [HarmonyPrefix]
        private static void TraitsChangeTheBlow(Character __instance, HitData hit)
        {
            if (!Affixes.On || __instance == null || hit == null) { return; }
            Affix affix = Affixes.Of(__instance);
            if (affix == Affix.None) { return; }

            float taken = Affixes.TakenFactor(affix);
            // ApplyModifier scales the hit before the original RPC_Damage applies it.
            if (taken < 1f) { hit.ApplyModifier(taken); }

            float back = Affixes.ThornsFactor(affix);
            if (back <= 0f) { return; }
            Character attacker = hit.GetAttacker();
            // Only players get a blow back, and a creature hitting itself is left out.
            if (attacker == null || attacker == __instance || !attacker.IsPlayer()) { return; }
            // This total is read after the Shielded cut, so a hit's reduction is applied before
            // the share to return is worked out.
            float dealt = hit.GetTotalDamage();
            float gives = dealt * back;
            float most = Affixes.ThornsCeiling(attacker);
            if (gives > most)
            {
                Affixes.TellCapped(dealt, gives, most, attacker.GetMaxHealth());
                gives = most;
            }
            // A return under 1 point is dropped.
            if (gives < 1f) { return; }
            HitData blow = new HitData();
            blow.m_damage.m_damage = gives;
            blow.m_point = attacker.GetCenterPoint();
            // The direction runs from the creature toward the attacker.
            blow.m_dir = (attacker.transform.position - __instance.transform.position).normalized;
            // The returned blow sets no attacker, so it does not come back through the Reflective
            // check as a player's hit.
            attacker.Damage(blow);
        }

        /// <summary>
        /// Enraged, on the hits a non-player creature deals.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        [HarmonyPrefix]
        private static void EnragedOnesHitHarder(Character __instance, HitData hit)
        {
            if (!Affixes.On || hit == null) { return; }
            Character attacker = hit.GetAttacker();
            // Hits from players are never scaled. Of may roll the attacker's trait here if it has
            // not been rolled yet.
            if (attacker == null || attacker.IsPlayer()) { return; }
            float dealt = Affixes.DealtFactor(Affixes.Of(attacker), attacker);
            if (dealt > 1f) { hit.ApplyModifier(dealt); }
        }

        /// <summary>The trait in front of the creature's own name.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
        [HarmonyPostfix]
        private static void ShowTheTrait(Character __instance, ref string __result)
        {
            if (!Affixes.On || __instance == null || string.IsNullOrEmpty(__result)) { return; }
            Affix affix = Affixes.Of(__instance);
            if (affix == Affix.None) { return; }
            __result = Affixes.TitledName(affix, __result);
        }
    }
}
