using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The station's side of its queue: a queued station takes in only the input of the line at the head of its plan,
    /// counts each one it takes in "MP_StationQueueDone" and so moves on to the next line (round again with Repeat;
    /// nothing more once a plan without it is done), and takes nothing at all while "MP_StationPaused" is set.
    /// </summary>
    internal static partial class StationQueue
    {
        /// <summary>Whether the station takes one of this input (by prefab name) now; any input while it has no plan.</summary>
        internal static bool Takes(ZNetView view, string prefab)
        {
            if (!On || view == null || !view.IsValid())
            {
                return true;
            }
            if (StationPause.Paused(view))
            {
                return false;
            }
            Plan plan = Read(view);
            return plan == null || HeadOf(plan, view.GetZDO().GetInt("MP_StationQueueDone", 0)) == prefab;
        }

        /// <summary>The prefab of the line the done count stands in, or null once a plan without repeat is done.</summary>
        internal static string HeadOf(Plan plan, int done)
        {
            int total = 0;
            foreach (Line line in plan.Lines) total += Mathf.Max(0, line.Amount);
            if (total <= 0 || (done >= total && !plan.Repeat)) return null;
            done %= total;
            foreach (Line line in plan.Lines)
            {
                if (done < line.Amount) return line.Prefab;
                done -= Mathf.Max(0, line.Amount);
            }
            return null;
        }

        /// <summary>One input taken in: counted while the station has a plan.</summary>
        internal static void Took(ZNetView view)
        {
            if (!On || view == null || !view.IsValid() || Read(view) == null)
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            zdo.Set("MP_StationQueueDone", zdo.GetInt("MP_StationQueueDone", 0) + 1);
        }

        internal static ZNetView ViewOf(Component station) => station != null ? station.GetComponentInParent<ZNetView>() : null;
    }

    /// <summary>Where a station takes its inputs in: the smelter's ore, the cooking station's raw food, the fermenter's base.</summary>
    [HarmonyPatch]
    internal static class StationQueueIntakePatches
    {
        [HarmonyPrefix, HarmonyPatch(typeof(Smelter), nameof(Smelter.QueueOre))]
        private static bool Ore(Smelter __instance, string name, ref bool __result)
        {
            if (StationQueue.Takes(StationQueue.ViewOf(__instance), name)) return true;
            __result = false;
            return false;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Smelter), nameof(Smelter.QueueOre))]
        private static void OreTaken(Smelter __instance, bool __result)
        {
            if (__result) StationQueue.Took(StationQueue.ViewOf(__instance));
        }

        [HarmonyPrefix, HarmonyPatch(typeof(CookingStation), "RPC_AddItem")]
        private static bool Raw(CookingStation __instance, string itemName, out int __state)
        {
            __state = Free(__instance);
            return StationQueue.Takes(StationQueue.ViewOf(__instance), itemName);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(CookingStation), "RPC_AddItem")]
        private static void RawTaken(CookingStation __instance, int __state)
        {
            if (Free(__instance) < __state) StationQueue.Took(StationQueue.ViewOf(__instance));
        }

        /// <summary>The cooking station's empty slots.</summary>
        private static int Free(CookingStation station)
        {
            ZNetView view = StationQueue.ViewOf(station);
            if (view == null || !view.IsValid()) return 0;
            int free = 0;
            for (int i = 0; i < station.m_slots.Length; i++)
                if (view.GetZDO().GetString("slot" + i, "") == "") free++;
            return free;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Fermenter), "RPC_AddItem")]
        private static bool Brew(Fermenter __instance, int content, out bool __state)
        {
            __state = Empty(__instance);
            string prefab = Prefab(__instance, content);
            return prefab == null || StationQueue.Takes(StationQueue.ViewOf(__instance), prefab);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Fermenter), "RPC_AddItem")]
        private static void BrewTaken(Fermenter __instance, bool __state)
        {
            if (__state && !Empty(__instance)) StationQueue.Took(StationQueue.ViewOf(__instance));
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Fermenter), nameof(Fermenter.AddItem))]
        private static bool Base(Fermenter __instance, ItemDrop.ItemData item, ref bool __result)
        {
            string prefab = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            if (prefab == null || StationQueue.Takes(StationQueue.ViewOf(__instance), prefab)) return true;
            __result = false;
            return false;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Fermenter), nameof(Fermenter.AddItem))]
        private static void BaseTaken(Fermenter __instance, bool __result)
        {
            if (__result) StationQueue.Took(StationQueue.ViewOf(__instance));
        }

        private static bool Empty(Fermenter barrel)
        {
            ZNetView view = StationQueue.ViewOf(barrel);
            return view != null && view.IsValid() && view.GetZDO().GetInt(ZDOVars.s_content, 0) == 0;
        }

        /// <summary>The brew base a fermenter's add carries, by its prefab name's hash; null when it converts none.</summary>
        private static string Prefab(Fermenter barrel, int content)
        {
            foreach (Fermenter.ItemConversion c in barrel.m_conversion)
                if (c?.m_from != null && c.m_from.gameObject.name.GetStableHashCode() == content) return c.m_from.gameObject.name;
            return null;
        }
    }
}
