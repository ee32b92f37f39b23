using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// "Sleep without setting spawn": the alternate place key held with use on a bed lies down and sleeps in it without
    /// claiming it or moving the spawn point, under the game's own rules for sleeping; with "Sleep only in unclaimed
    /// beds" only in a bed nobody claimed or one's own.
    /// </summary>
    [HarmonyPatch]
    internal static partial class BedRest
    {
        public static Synced<bool> SleepWithoutSpawn;
        public static Synced<bool> UnclaimedOnly;

        /// <summary>The game's own rules for sleeping in a bed: no enemy after you, a roof, a fire, dry.</summary>
        private static readonly MethodInfo[] Rules = { AccessTools.Method(typeof(Bed), "CheckEnemies"), AccessTools.Method(typeof(Bed), "CheckExposure"), AccessTools.Method(typeof(Bed), "CheckFire"), AccessTools.Method(typeof(Bed), "CheckWet") };

        [HarmonyPrefix, HarmonyPatch(typeof(Bed), nameof(Bed.Interact))]
        private static bool Rest(Bed __instance, Humanoid human, bool repeat, bool alt, ref bool __result)
        {
            if (!alt || repeat || SleepWithoutSpawn == null || !SleepWithoutSpawn.Value || !(human is Player player)) return true;
            __result = false;
            long owner = __instance.GetOwner();
            if (UnclaimedOnly != null && UnclaimedOnly.Value && owner != 0L && owner != player.GetPlayerID()) return false;
            if (!EnvMan.CanSleep())
            {
                human.Message(MessageHud.MessageType.Center, "$msg_cantsleep");
                return false;
            }
            foreach (MethodInfo rule in Rules)
            {
                if (!(bool)rule.Invoke(__instance, new object[] { player })) return false;
            }
            player.AttachStart(__instance.m_spawnPoint, human.gameObject, true, true, false, "attach_bed", new Vector3(0f, 0.5f, 0f));
            return false;
        }
    }
}
