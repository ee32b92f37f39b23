/*
 * Appends countdowns to hover text and widens breeding limits for the length of a single call. A
 * healthy plant shows the time until it is grown, from its stored plant time and its private grow
 * time. A picked pickable shows the time until it regrows, from its picked time, respawn minutes
 * and regrow multiplier. Procreate runs with the limit from AnimalLabels, and the previous value
 * is restored in the postfix.
 */
namespace MidgardPlus.Patches
{
    using HarmonyLib;
    using MidgardPlus.Content;

    [HarmonyPatch]
    internal static class FarmPatches
    {
        /// <summary>
        /// Delegate to Plant's private GetGrowTime; null when it could not be bound, which disables
        /// crop timers.
        /// </summary>
        private static readonly System.Func<Plant, float> GrowTime =
            SafeAccess.Call<System.Func<Plant, float>>(typeof(Plant), "GetGrowTime");

        private static readonly AccessTools.FieldRef<Pickable, bool> Picked =
            SafeAccess.FieldRef<Pickable, bool>("m_picked");

        private static readonly AccessTools.FieldRef<Pickable, int> PickableEnabled =
            SafeAccess.FieldRef<Pickable, int>("m_enabled");

        /// <summary>
        /// A missing setting counts as on.
        /// </summary>
        private static bool ShowTimers => Plugin.ShowGrowTimers == null || Plugin.ShowGrowTimers.Value;

        // Hours and minutes above an hour, minutes and seconds above a minute, else seconds.
        internal static string Spell(double seconds)
        {
            // Rounds up, so a partial second counts as a whole one. Example: 3725.2 s becomes
            // 3726, which is 1 h and 02 min (the 6 s are dropped); 59.1 s becomes 60, which is 1
            // min 00 s.
            long total = (long)System.Math.Ceiling(System.Math.Max(0.0, seconds));
            long hours = total / 3600;
            long minutes = (total % 3600) / 60;
            long secs = total % 60;

            if (hours > 0)
            {
                return Loc.T("rest_time_hm", hours, minutes.ToString("00"));
            }

            if (minutes > 0)
            {
                return Loc.T("rest_time_ms", minutes, secs.ToString("00"));
            }

            return Loc.T("rest_time_s", secs);
        }

        [HarmonyPatch(typeof(Plant), nameof(Plant.GetHoverText))]
        [HarmonyPostfix]
        private static void CropTimer(Plant __instance, ref string __result)
        {
            if (!ShowTimers || __instance == null || GrowTime == null || string.IsNullOrEmpty(__result) || ZNet.instance == null || Localization.instance == null)
            {
                return;
            }

            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || view.GetZDO() == null)
            {
                return;
            }

            // Only a plant whose hover reads as healthy gets a timer.
            if (__result != Localization.instance.Localize(__instance.m_name + " ( $piece_plant_healthy )"))
            {
                return;
            }

            // Without a stored plant time it falls back to now, so the remaining time is the full
            // grow time.
            System.DateTime planted = new System.DateTime(view.GetZDO().GetLong(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks));
            double remaining = GrowTime.Invoke(__instance) - (ZNet.instance.GetTime() - planted).TotalSeconds;
            __result = __result + "\n" + (remaining > 0.0 ? Loc.T("rest_farm_ready_in", Spell(remaining)) : Loc.T("rest_farm_ready_soon"));
        }

        [HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText))]
        [HarmonyPostfix]
        private static void RegrowTimer(Pickable __instance, ref string __result)
        {
            // Only an empty hover result qualifies, and the pickable must be picked, enabled and
            // able to respawn.
            if (!ShowTimers || __instance == null || Picked == null || PickableEnabled == null || !string.IsNullOrEmpty(__result) || __instance.m_respawnTimeMinutes <= 0f || !Picked.Invoke(__instance) || PickableEnabled.Invoke(__instance) == 0 || ZNet.instance == null || Localization.instance == null)
            {
                return;
            }

            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || view.GetZDO() == null)
            {
                return;
            }

            long picked = view.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L);
            // A picked time of 0 or 1 is treated as having no timestamp.
            if (picked <= 1L)
            {
                return;
            }

            // The crop's own regrow multiplier.
            float multiplier = GrowthPatches.RegrowMultiplier(__instance);
            // Example: 300 respawn minutes at multiplier 0.5 is 9000 s, minus the time elapsed
            // since picking.
            double remaining = (__instance.m_respawnTimeMinutes * multiplier * 60.0) - (ZNet.instance.GetTime() - new System.DateTime(picked)).TotalSeconds;
            string name;
            try
            {
                name = Localization.instance.Localize(__instance.GetHoverName());
            }
            catch (System.Exception)
            {
                // If the hover name throws, the timer line still shows, just without a name.
                name = "";
            }

            __result = name + "\n" + (remaining > 0.0 ? Loc.T("rest_farm_regrow_in", Spell(remaining)) : Loc.T("rest_farm_regrow_soon"));
        }

        [HarmonyPatch(typeof(Procreation), "Procreate")]
        [HarmonyPrefix]
        private static void RaiseBreedingLimit(Procreation __instance, out int __state)
        {
            // -1 marks that the limit was left unchanged, so the postfix does nothing.
            __state = -1;
            if (__instance == null)
            {
                return;
            }

            int limit = AnimalLabels.BreedingLimit(__instance);
            if (limit != __instance.m_maxCreatures)
            {
                // The old limit goes into __state, and the postfix puts it back after Procreate,
                // so the raised limit holds only for that call.
                __state = __instance.m_maxCreatures;
                __instance.m_maxCreatures = limit;
            }
        }

        [HarmonyPatch(typeof(Procreation), "Procreate")]
        [HarmonyPostfix]
        private static void RestoreBreedingLimit(Procreation __instance, int __state)
        {
            if (__state >= 0 && __instance != null)
            {
                __instance.m_maxCreatures = __state;
            }
        }
    }
}
