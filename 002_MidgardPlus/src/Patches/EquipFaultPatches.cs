namespace MidgardPlus.Patches
{
    using System.Collections.Generic;
    using HarmonyLib;

    [HarmonyPatch]
    internal static class EquipFaultPatches
    {
        private static readonly HashSet<string> Said = new HashSet<string>();

        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        [HarmonyFinalizer]
        private static System.Exception? NameTheFault(Humanoid __instance, ItemDrop.ItemData item, System.Exception? __exception)
        {
            if (__exception is null)
            {
                // Nothing went wrong, so there is nothing to say and nothing to change.
                return null;
            }

            // Unity's == catches a destroyed instance as well as a null one.
            string who = __instance == null ? "someone with no name" : __instance.m_name;
            string what = item is null || item.m_shared is null ? "nothing" : item.m_shared.m_name;

            // Name each pairing once. A person who equips the same rotten thing every time they
            // log in would otherwise fill the log again each time.
            string key = who + "|" + what + "|" + __exception.GetType().Name;
            // No more than ten different faults are ever logged, so a long session cannot flood
            // the log.
            if (Said.Count < 10 && Said.Add(key))
            {
                Plugin.Log.LogWarning($"Equipping threw while {who} reached for {what}: {__exception.GetType().Name} {__exception.Message}. The throw is left to travel as it did before, so nothing changes; this line only names it. {__exception.StackTrace}");
            }

            // Leave the throw to carry on as it would have.
            return __exception;
        }
    }
}
