/*
 * Scales how long crops grow, bushes regrow, animals tame, grow up and carry young. A plant's grow
 * time is scaled on the value GetGrowTime returns. Regrow, grow-up and pregnancy durations are
 * overwritten on the instance in a prefix, and the prefix keeps the original in __state, or -1
 * when it changed nothing, so the matching postfix can write it back. Taming is slowed by
 * shrinking the elapsed time the game passes in. Each per-type multiplier comes from
 * PerType.Cached, which gets the setting, a label, the object and a lambda that lists the names
 * the object may be known by.
 */
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Patches {
    /// <summary>
    /// Speeds up and slows down farming, taming, growing up and breeding.
    /// Each time the game reads a duration, it is scaled by the default
    /// multiplier and the per-type one, and the original value is put back
    /// once the game's method has run.
    /// </summary>
    [HarmonyPatch]
    internal static class GrowthPatches {
        /// <summary>
        /// Crop candidates are the prefab name, the prefab name passed through PerType.Without with
        /// "sapling", the first grown prefab's name, that name passed through Without with
        /// "pickable", and the plant's localized name.
        /// </summary>
        private static readonly System.Func<GameObject, Plant, string, string[]> CropNames =
            (gameObject, plant, prefab) => {
                // Only the first grown prefab is used. With none, or a null one, the grown name is
                // "".
                string grown = plant.m_grownPrefabs != null && plant.m_grownPrefabs.Length > 0 &&
                    plant.m_grownPrefabs[0] != null ? plant.m_grownPrefabs[0].name : "";
                return new[] { prefab, PerType.Without(prefab, "sapling"), grown,
                    PerType.Without(grown, "pickable"), PerType.Localized(plant.m_name) };
            };

        /// <summary>
        /// Bush candidates are the prefab name, the prefab name passed through Without for
        /// "pickable" and then "bush", the fruit prefab's name, the fruit's localized item name,
        /// and the bush's localized override name.
        /// </summary>
        private static readonly System.Func<GameObject, Pickable, string, string[]> BushNames =
            (gameObject, pickable, prefab) => {
                string item = pickable.m_itemPrefab != null ? pickable.m_itemPrefab.name : "";
                string itemName = "";
                // When the fruit prefab, its ItemDrop or the shared item data is missing, the item
                // name stays "".
                var drop = pickable.m_itemPrefab != null ? pickable.m_itemPrefab.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                    itemName = PerType.Localized(drop.m_itemData.m_shared.m_name);
                return new[] { prefab, PerType.Without(PerType.Without(prefab, "pickable"), "bush"), item, itemName,
                    PerType.Localized(pickable.m_overrideName) };
            };

        /// <summary>
        /// Animal candidates are the prefab name, the grown prefab's name when one is given, and
        /// the Character's localized name.
        /// </summary>
        private static readonly System.Func<GameObject, GameObject, string, string[]> AnimalNames =
            (animal, grown, prefab) => {
                var character = animal.GetComponent<Character>();
                return new[] { prefab, grown != null ? grown.name : "",
                    character != null ? PerType.Localized(character.m_name) : "" };
            };

        /// <summary>How much longer, or shorter, one crop takes, from its prefab, its grown pickup and its language name.</summary>
        internal static float CropMultiplier(Plant plant) {
            // A null plant gets the neutral 1, so nothing is scaled.
            if (plant == null) return 1f;
            return PerType.Cached(Plugin.CropGrowTimes, "Crop grow times", plant.gameObject, plant, CropNames);
        }

        /// <summary>How much longer, or shorter, one bush's next regrow takes, from its prefab, its fruit and its own name.</summary>
        internal static float BushMultiplier(Pickable pickable) {
            if (pickable == null) return 1f;
            return PerType.Cached(Plugin.BushRegrowTimes, "Bush regrow times", pickable.gameObject, pickable, BushNames);
        }

        /// <summary>The regrow scale: the default times the bush's own.</summary>
        internal static float RegrowMultiplier(Pickable pickable) {
            // A missing or non-positive default counts as 1. Example: a default of 2 and a bush
            // value of 0.5 give 1, so the regrow time is unchanged.
            float extra = Plugin.PlantGrowTimeMultiplier?.Value ?? 1f;
            if (extra <= 0f) extra = 1f;
            return extra * BushMultiplier(pickable);
        }

        /// <summary>How much longer, or shorter, one animal takes, from its prefab, the grown prefab and its language name.</summary>
        internal static float AnimalMultiplier(Synced<string> setting, string settingName, GameObject animal, GameObject grown = null) {
            if (animal == null) return 1f;
            return PerType.Cached(setting, settingName, animal, grown, AnimalNames);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Plant), "GetGrowTime")]
        private static void ScaleGrowTime(Plant __instance, ref float __result) {
            // A missing or non-positive global setting counts as 1 before the crop's own
            // multiplier is applied.
            float multiplier = Plugin.PlantGrowTimeMultiplier?.Value ?? 1f;
            if (multiplier <= 0f) multiplier = 1f;
            multiplier *= CropMultiplier(__instance);
            // Example: 3000 s at 0.5 becomes 1500 s. The floor of 1 keeps a tiny multiplier from
            // giving a zero grow time, and a multiplier of about 1 leaves the game's value as it
            // is.
            if (!Mathf.Approximately(multiplier, 1f)) __result = Mathf.Max(1f, __result * multiplier);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Pickable), "ShouldRespawn")]
        private static void ScaleRegrow(Pickable __instance, out float __state) {
            // -1 marks that nothing was changed, so RestoreRegrow leaves the field alone.
            __state = -1f;
            // Bushes with no respawn time are skipped.
            if (__instance == null || __instance.m_respawnTimeMinutes <= 0f) return;
            float multiplier = RegrowMultiplier(__instance);
            if (!Mathf.Approximately(multiplier, 1f)) {
                __state = __instance.m_respawnTimeMinutes;
                // Example: 60 minutes at 1.5 reads as 90 while ShouldRespawn runs. Because the
                // field is put back afterwards, the scaling is not applied again on top of itself
                // at the next call.
                __instance.m_respawnTimeMinutes = __state * multiplier;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Pickable), "ShouldRespawn")]
        private static void RestoreRegrow(Pickable __instance, float __state) {
            // The base value is written back only when the prefix changed it.
            if (__state >= 0f && __instance != null) __instance.m_respawnTimeMinutes = __state;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Tameable), "DecreaseRemainingTime")]
        private static void ScaleTamingTime(Tameable __instance, ref float time) {
            // Taming combines the global taming multiplier with the per-type one, while grow-up
            // and breeding below use only the per-type value.
            float multiplier = Plugin.TamingTimeMultiplier?.Value ?? 1f;
            if (multiplier <= 0f) multiplier = 1f;
            multiplier *= AnimalMultiplier(Plugin.TamingTimes, "Taming times", __instance != null ? __instance.gameObject : null, null);
            // The elapsed time is divided rather than a duration stretched. Example: time 1 at a
            // multiplier of 4 counts as 0.25, so taming takes four times as long. The 0.01 floor
            // keeps the division finite.
            if (!Mathf.Approximately(multiplier, 1f)) time = time / Mathf.Max(0.01f, multiplier);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Growup), "GrowUpdate")]
        private static void ScaleGrowUp(Growup __instance, out float __state) {
            __state = -1f;
            if (__instance == null) return;
            // The grown prefab is passed in so that the adult's name can also match a setting.
            float multiplier = AnimalMultiplier(Plugin.AnimalGrowUpTimes, "Animal grow up times", __instance.gameObject, __instance.m_grownPrefab);
            if (!Mathf.Approximately(multiplier, 1f)) {
                __state = __instance.m_growTime;
                // Same save and restore as regrow: m_growTime is scaled only while GrowUpdate
                // runs, and the original stays in __state.
                __instance.m_growTime = __state * multiplier;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Growup), "GrowUpdate")]
        private static void RestoreGrowUp(Growup __instance, float __state) {
            // Restores the unscaled grow time, so the next GrowUpdate scales from the base again.
            if (__state >= 0f && __instance != null) __instance.m_growTime = __state;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Procreation), "IsDue")]
        private static void ScalePregnancy(Procreation __instance, out float __state) {
            __state = -1f;
            if (__instance == null) return;
            // No grown prefab here, so only the parent's prefab and character name are matched.
            float multiplier = AnimalMultiplier(Plugin.BreedingTimes, "Breeding times", __instance.gameObject, null);
            if (!Mathf.Approximately(multiplier, 1f)) {
                __state = __instance.m_pregnancyDuration;
                // The pregnancy duration is scaled only while IsDue runs, and RestorePregnancy
                // writes the stored value back.
                __instance.m_pregnancyDuration = __state * multiplier;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Procreation), "IsDue")]
        private static void RestorePregnancy(Procreation __instance, float __state) {
            if (__state >= 0f && __instance != null) __instance.m_pregnancyDuration = __state;
        }
    }
}
