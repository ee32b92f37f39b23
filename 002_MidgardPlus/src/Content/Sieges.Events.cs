using System;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The two settlement sieges as random events of the game: registered with each world's event system, and followed
    /// through it, so the siege's run starts when the event starts, is watched while it runs, and ends when its timer
    /// runs out (natural) or it is reset. A raid on a base is registered too, and its raiders leave when it ends.
    /// </summary>
    [HarmonyPatch]
    internal static class SiegeEvents
    {
        private static bool _resetting;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(RandEventSystem), "Awake")]
        private static void AddEvents(RandEventSystem __instance)
        {
            foreach (string name in new[] { SettlementSiege.AssaultName, SettlementSiege.RaidName, Sieges.RaidName })
            {
                if (__instance.m_events.Exists(e => e != null && e.m_name == name))
                {
                    continue;
                }
                __instance.m_events.Add(new RandomEvent
                {
                    m_name = name,
                    m_duration = SettlementSiege.Length,
                    m_spawnerDelay = SettlementSiege.WarningSeconds,
                    // Only a horn or a raid roll starts one; the game never picks them by chance.
                    m_random = false,
                    m_enabled = true
                });
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(RandEventSystem), "ResetRandomEvent")]
        private static void Resetting()
        {
            _resetting = true;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(RandEventSystem), "ResetRandomEvent")]
        private static void Reset()
        {
            _resetting = false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(RandEventSystem), "SetRandomEvent")]
        private static void Ending(RandEventSystem __instance, RandomEvent ev)
        {
            RandomEvent current = __instance.GetCurrentRandomEvent();
            if (current != null && SettlementSiege.IsOurs(current.m_name) && ZNet.instance != null && ZNet.instance.IsServer())
            {
                SettlementSiege.Ended(!_resetting);
            }
            else if (current != null && current.m_name == Sieges.RaidName && ZNet.instance != null && ZNet.instance.IsServer())
            {
                Sieges.RaidEnded();
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(RandEventSystem), "SetRandomEvent")]
        private static void Started(RandomEvent ev)
        {
            if (ev != null && SettlementSiege.IsOurs(ev.m_name) && ZNet.instance != null && ZNet.instance.IsServer())
            {
                SettlementSiege.Began(ev);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(RandomEvent), "Update")]
        private static void Running(RandomEvent __instance, bool server)
        {
            if (server && SettlementSiege.IsOurs(__instance.m_name))
            {
                SettlementSiege.Watch(__instance);
            }
        }
    }
}
